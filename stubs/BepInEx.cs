// Stand-in for BepInEx, the plug-in loader that the game runs under, which no registry serves: the
// plug-in attributes, BaseUnityPlugin with a Logger that writes to standard output, and the loader
// that finds the plug-ins in the DLLs of a folder and adds them to one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds every plug-in class found in the folder's DLLs to one manager object kept across
        /// scenes, those without hard dependencies first; a plug-in whose hard dependency is not
        /// among them is logged and skipped.
        /// </summary>
        public static void Start(string pluginFolder)
        {
            List<Type> plugins = new List<Type>();

            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    plugins.AddRange(Assembly.LoadFrom(file).GetTypes().Where(t =>
                        typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null));
                }
                catch (Exception)
                {
                    // Not a .NET assembly, or one whose types cannot be loaded here: no plug-ins in it.
                }
            }

            HashSet<string> guids = new HashSet<string>(plugins.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            foreach (Type type in plugins.OrderBy(t => HardDependencies(t).Count))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                string[] missing = HardDependencies(type).Where(guid => !guids.Contains(guid)).ToArray();

                if (missing.Length > 0)
                {
                    log.LogError("Could not load [" + info.Name + " " + info.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }

                log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(ManagerObject, null);
            }
        }

        private static List<string> HardDependencies(Type type) =>
            type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                .Select(d => d.DependencyGUID).ToList();
    }
}
