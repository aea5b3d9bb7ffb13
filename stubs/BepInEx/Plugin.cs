// Stand-in for BepInEx's plugin side: BaseUnityPlugin, the plugin attributes, Paths, PluginInfo
// and the Chainloader that loads the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// This is a relative path that anyone can set in this stub, whereas in BepInEx the path is
        /// built from the game's root folder and has no public setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // Loads every [BepInPlugin] class of the assemblies, dependencies first, each on its own
        // GameObject. A plugin whose hard dependency is missing is left out.
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            var pending = assemblies.Distinct().SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var visiting = new HashSet<string>();
            foreach (string guid in pending.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList())
                Load(guid, pending, visiting);
        }

        static bool Load(string guid, Dictionary<string, Type> pending, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!pending.TryGetValue(guid, out Type type) || !visiting.Add(guid)) return false;
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                bool hard = (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (!Load(dep.DependencyGUID, pending, visiting) && hard)
                {
                    pending.Remove(guid);
                    Log.LogError($"{meta.Name} nicht geladen: harte Abhängigkeit {dep.DependencyGUID} fehlt");
                    return false;
                }
            }
            pending.Remove(guid);
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[guid] = info;
            // Each plugin gets its own GameObject named after it in this stub, whereas BepInEx
            // adds every plugin as a component of one shared manager object.
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            Log.LogInfo($"Plugin geladen: {meta.Name} {meta.Version} ({guid})");
            return true;
        }
    }
}
