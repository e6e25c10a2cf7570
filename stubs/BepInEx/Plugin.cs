// Stand-in for BepInEx's plug-in base class, its attributes and the chainloader (BepInEx is not
// available here). The host calls Chainloader.LoadPlugins the way BepInEx does at game start.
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>Where BepInEx keeps its files; the host points ConfigPath at its own folder.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Puts every plug-in class of the assemblies on the manager object, dependencies
        /// first (soft ones too when present), after logging what it found.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var log = new ManualLogSource("BepInEx");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            log.LogInfo($"{types.Count} plugins to load");
            var loaded = new HashSet<string>();
            while (types.Count > 0)
            {
                var pending = new HashSet<string>(types.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
                // A plug-in whose hard dependency is absent is loaded anyway here, and when a
                // cycle leaves no plug-in ready, the first one left is taken. BepInEx skips
                // plug-ins with missing hard dependencies or cyclic dependencies and logs an
                // error.
                var next = types.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => loaded.Contains(d.DependencyGUID) || !pending.Contains(d.DependencyGUID))) ?? types[0];
                types.Remove(next);
                var meta = next.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(meta.GUID);
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    /// <summary>Writes in BepInEx's console format: <c>[Level  :Source] text</c>.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Engine.Log?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
