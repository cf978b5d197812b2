// The start: plays the game's and BepInEx's part for the plug-ins. It loads them from its own output
// folder, builds the player, runs frames at about 60 a second and takes one command a line from
// standard input (README.md lists them); the end of input quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

Chainloader.Start(AppContext.BaseDirectory);
GameObject player = PlayerInventory.CreatePlayer("Player", true);
// Kept across scene loads, so the scene command does not destroy the player.
UnityEngine.Object.DontDestroyOnLoad(player);

// Console.ReadLine blocks, so lines are read on a background thread and handed over here;
// CompleteAdding at the end of input lets the frame loop see IsCompleted.
BlockingCollection<string> commands = new BlockingCollection<string>();
new Thread(() =>
{
    string line;

    while ((line = Console.ReadLine()) != null)
        commands.Add(line);

    commands.CompleteAdding();
}) { IsBackground = true }.Start();

Stopwatch clock = Stopwatch.StartNew();
double waitUntil = 0;

while (true)
{
    Engine.Frame();
    Thread.Sleep(16);

    // A command is taken only once any wait has passed, and frames keep running in the meantime.
    // For example, wait 1.5 given at 10 s sets waitUntil to 11.5, so the next command runs on the
    // first frame after 11.5 s.
    if (clock.Elapsed.TotalSeconds < waitUntil || !commands.TryTake(out string command))
    {
        // The program ends only when input is over and the last wait has run out, so a trailing
        // wait still gets its frames.
        if (commands.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil)
            break;

        continue;
    }

    string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    if (words.Length == 0)
        continue;

    Console.WriteLine("> " + command);

    // A missing argument throws IndexOutOfRangeException and a bad number throws FormatException;
    // these, and socket errors from host or join, are reported and the loop goes on.
    try
    {
        switch (words[0])
        {
            case "press":
                foreach (string key in words[1..])
                {
                    if (!Keyboard.current.Press(key))
                        Console.WriteLine("Unknown key: " + key);
                }
                break;
            case "wait":
                waitUntil = clock.Elapsed.TotalSeconds + double.Parse(words[1], CultureInfo.InvariantCulture);
                break;
            case "turn":
                // The yaw is applied after the current rotation, about the world Y axis.
                player.transform.rotation = Quaternion.Euler(0f, float.Parse(words[1], CultureInfo.InvariantCulture), 0f) * player.transform.rotation;
                break;
            case "scene":
                SceneManager.LoadScene(words[1]);
                break;
            case "host":
                int port = NetworkServer.StartHost(int.Parse(words[1]), player, () => PlayerInventory.CreatePlayer("Remote Player", false));
                Console.WriteLine("Hosting on port " + port);
                break;
            case "join":
                // An address without a colon gives -1, which the range rejects with an
                // ArgumentOutOfRangeException that the filter catches as an ArgumentException.
                int colon = words[1].LastIndexOf(':');
                NetworkClient.Connect(words[1][..colon], int.Parse(words[1][(colon + 1)..]), player);
                Console.WriteLine("Joined " + words[1]);
                break;
            case "dump":
                Console.Write(Engine.Dump());
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception exception) when (exception is FormatException || exception is IndexOutOfRangeException || exception is ArgumentException || exception is System.Net.Sockets.SocketException)
    {
        Console.WriteLine("Bad command: " + command + " (" + exception.Message + ")");
    }
}
