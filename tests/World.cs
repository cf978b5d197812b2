using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-ins as the loader joins them, with a player, in the one static world of the engine
/// stand-in; disposing it clears that world for the next test.
/// </summary>
public sealed class World : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();

    public readonly GameObject player;

    /// <summary>
    /// The Music folder beside the plug-ins holds just the given files of tests/data.
    /// </summary>
    public World(params string[] songs)
    {
        string music = Path.Combine(AppContext.BaseDirectory, "Music");
        Directory.CreateDirectory(music);

        foreach (string file in Directory.GetFiles(music))
            File.Delete(file);

        foreach (string song in songs)
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", song), Path.Combine(music, song));

        Console.SetOut(log);
        Chainloader.Start(AppContext.BaseDirectory);
        player = PlayerInventory.CreatePlayer("Player", true);
        Object.DontDestroyOnLoad(player);
        Engine.Frame();
    }

    public string Log => log.ToString();

    public T Plugin<T>() where T : Component => Chainloader.ManagerObject.GetComponent<T>();

    public object Field<T>(string name) where T : Component =>
        typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin<T>());

    public GameObject Boombox => Field<CustomBoombox>("activeBoombox") as GameObject;

    public static void Near(Vector3 expected, Vector3 actual) =>
        Xunit.Assert.True(Vector3.Distance(expected, actual) < 0.001f, "expected " + expected.ToString("F3") + ", got " + actual.ToString("F3"));

    public static GameObject[] Named(string name) => Engine.objects.Where(o => o.name == name).ToArray();

    /// <summary>
    /// Presses the keys for one frame, then lets one more frame pass so that every plug-in sees the
    /// result.
    /// </summary>
    public void Press(params string[] keys)
    {
        foreach (string key in keys)
            Keyboard.current.Press(key);

        Engine.Frame();
        Engine.Frame();
    }

    public void Turn(float degrees) =>
        player.transform.rotation = Quaternion.Euler(0f, degrees, 0f) * player.transform.rotation;

    /// <summary>
    /// Runs frames at about 60 a second for that long, or until the condition holds.
    /// </summary>
    public bool Run(float seconds, Func<bool> until = null)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);

        while (DateTime.UtcNow < end)
        {
            Engine.Frame();

            if (until != null && until())
                return true;

            Thread.Sleep(16);
        }

        return until == null;
    }

    public void Dispose()
    {
        Mirror.NetworkServer.Shutdown();
        Mirror.NetworkClient.Shutdown();
        Object.Destroy(Chainloader.ManagerObject);
        Object.Destroy(player);
        SceneManager.LoadScene("Empty");
        Console.SetOut(console);
    }
}
