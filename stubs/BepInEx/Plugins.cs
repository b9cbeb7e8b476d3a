/*
 * Stand-in for the BepInEx loader, not the loader itself: the plugin attribute and base class,
 * plugin metadata, the game's paths and the Chainloader that starts plugins, with only the members
 * that the plugin, the example host and the tests call. The host sets Paths.GameRootPath and
 * starts the Chainloader with the plugin types to load.
 */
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    /// <summary>
    /// A behaviour whose Logger, Config and Info come from its BepInPlugin attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates the given plugin types in order, lists each in PluginInfos and adds it to the
        /// engine, which calls its Awake.
        /// </summary>
        public static void Start(params Type[] pluginTypes)
        {
            PluginInfos.Clear();
            foreach (Type type in pluginTypes)
            {
                BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                EngineDriver.AddBehaviour(plugin);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes "[Level: Source] text" lines to the console.
    /// </summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
