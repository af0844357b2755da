// Stand-in for BepInEx's plugin base: BaseUnityPlugin with its Config and Logger, the BepInPlugin
// and BepInDependency attributes, Paths, the log source, and the Chainloader that adds each plugin
// as a component of the manager object.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        // The host sets it to <save>/config.
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // The config file is named after the plugin's GUID and read as the plugin is made.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        static Attribute GetAttribute(Type type, Type attribute) => Attribute.GetCustomAttribute(type, attribute);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
        }

        public void LogInfo(object data) => System.Console.Out.WriteLine("[info] " + data);
        public void LogWarning(object data) => System.Console.Out.WriteLine("[info] " + data);
        public void LogError(object data) => System.Console.Out.WriteLine("[error] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Stand-in only: adds the plugin to the manager object, as BepInEx loads it.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var manager = GameObject.Find("BepInEx_Manager") ?? new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}
