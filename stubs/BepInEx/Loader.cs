// Stand-in for the BepInEx mod loader (BepInEx.dll): plugin attributes, the plugin base class, the
// log and the chainloader that finds the plugins in a folder, orders them by their dependencies and
// creates each on a game object so that its Awake runs.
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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // A version string that System.Version cannot parse throws here, unlike BepInEx, where
            // such a string leaves Version null.
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                ?? throw new InvalidOperationException("Plugin type must have a BepInPlugin attribute");
            // The fallback PluginInfo carries only the metadata, unlike BepInEx, which also sets
            // Instance and Location when the plugin was not loaded by the chainloader.
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = metadata };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        public static List<string> DependencyErrors { get; } = new List<string>();

        /// <summary>
        /// Loads the plugins of gameRoot/BepInEx/plugins (and its subfolders): every class with
        /// BepInPlugin in a DLL there. A plugin loads after the plugins it depends on; one whose
        /// hard dependency is absent, or failed, is not loaded and the log says why.
        /// </summary>
        public static void Start(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            var found = new Dictionary<string, PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { Log.LogError("Could not load " + Path.GetFileName(dll) + ": " + e.Message); continue; }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                    if (metadata == null) continue;
                    // Among plugins sharing a GUID, the one found first in ordinal path order is
                    // kept, unlike BepInEx, which keeps the one with the highest version.
                    if (found.ContainsKey(metadata.GUID)) { Log.LogWarning("Skipping " + metadata.Name + ": a plugin with the GUID " + metadata.GUID + " is already found"); continue; }
                    found[metadata.GUID] = new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                        Location = dll,
                        Type = type
                    };
                }
            }
            Log.LogInfo(found.Count + " plugins to load");
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var failed = new HashSet<string>();
            foreach (PluginInfo info in Order(found))
            {
                string[] missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && (!found.ContainsKey(d.DependencyGUID) || failed.Contains(d.DependencyGUID)))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    string error = "Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing);
                    DependencyErrors.Add(error); Log.LogError(error); failed.Add(info.Metadata.GUID);
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID); failed.Add(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }

        /// <summary>Dependencies that are present come first; otherwise the folder's order holds.</summary>
        static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var ordered = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (ordered.Contains(info) || !visiting.Add(info.Metadata.GUID)) return;
                foreach (BepInDependency d in info.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out PluginInfo dependency)) Visit(dependency);
                ordered.Add(info);
            }
            foreach (PluginInfo info in found.Values) Visit(info);
            return ordered;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
        internal static void Write(LogLevel level, string source, object data) { Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + source + "] " + data); }
    }

    /// <summary>Writes each line to the console, tagged with its level and source.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
