// Stand-in of the BepInEx loader: plugin base class, attributes, paths and the loaded-plugin table.
using System;
using System.Collections.Generic;
using System.IO;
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
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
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

        public static PluginInfo For(Type pluginType) => new PluginInfo
        {
            Metadata = pluginType.GetCustomAttribute<BepInPlugin>(),
            Location = pluginType.Assembly.Location,
        };
    }

    public static class Paths
    {
        // BepInEx/config under the working directory, as the game's folder holds it.
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) ? known : PluginInfo.For(GetType());
            Info.Instance = this;
            // Registers the plugin in Chainloader.PluginInfos itself. In BepInEx, the chainloader
            // fills that table as it loads plugins, and the plugin's constructor only reads from
            // it.
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The plugins loaded, by GUID: the host registers each one it starts.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output. In BepInEx, Log raises the source's LogEvent and the
        /// registered log listeners write the line.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}
