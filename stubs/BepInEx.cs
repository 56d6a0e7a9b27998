/*
 * Stand-in for the BepInEx mod loader: the plug-in base class with its logger and config file, the
 * plug-in attributes and the chainloader that loads the plug-in types it is handed. At the end,
 * a stand-in of the text-chat plug-in that Separate Wallets looks up, and the UnpatchSelf that the
 * loader's own Harmony build has beside the real Lib.Harmony.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// Loads each plug-in type on a GameObject of its own; AddComponent runs its Awake.
        public static void Load(params Type[] pluginTypes)
        {
            // Types load in the order given, and BepInDependency is never read. BepInEx instead
            // sorts plug-ins by their dependencies and skips any whose hard dependency is missing.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                var plugin = (BaseUnityPlugin)new GameObject(info.Name).AddComponent(type);
                PluginInfos[info.GUID] = new PluginInfo { Instance = plugin };
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx, a set also raises SettingChanged and,
        /// with SaveOnConfigSet on by default, writes the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// A .cfg file of [Section] headers and "Key = Value" lines.
    public sealed class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) => this.path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null, found = null;
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && !line.StartsWith("#") && line.Contains('='))
                {
                    string[] pair = line.Split('=', 2);
                    if (pair[0].Trim() == key) found = pair[1].Trim();
                }
            }
            if (found != null)
            {
                try
                {
                    return new ConfigEntry<T> { Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), found, true) : (T)Convert.ChangeType(found, typeof(T)) };
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, $"[{section}]\n\n## {description}\n# Default value: {defaultValue}\n{key} = {defaultValue}\n\n");
            }
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatch
    {
        /// Removes every patch this Harmony instance applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace CrackTextChat
{
    using BepInEx;

    /// Stand-in of the text-chat plug-in: its view prints each chat line.
    [BepInPlugin("crack.textchat", "Text Chat", "1.0.0")]
    public sealed class ChatPlugin : BaseUnityPlugin
    {
        private void Awake() => gameObject.AddComponent<ChatView>();
    }

    public sealed class ChatView : MonoBehaviour
    {
        public void Add(string from, string line, bool system) => Console.WriteLine($"[chat] {from}: {line}");
    }
}
