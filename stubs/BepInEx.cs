// Stand-in for the mod loader (BepInEx), which runs inside the game and can't be had here: plug-in
// metadata, the plug-in base class with its config and log, a loader that starts plug-ins, and the
// one member of the loader's Harmony build that Lib.Harmony lacks (UnpatchSelf).
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Starts every [BepInPlugin] class of these assemblies on a GameObject of its own.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                if (type.GetCustomAttribute<BepInPlugin>() is not BepInPlugin metadata) continue;
                PluginInfo info = new();
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Entries are kept in memory; binding an existing key returns the same entry.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue((section, key), out object entry))
                entries[(section, key)] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers; }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers;

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && modifiers.All(Input.GetKey);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
