// Stand-in for the BepInEx mod loader: the plugin attribute and base class, the config folder, the
// config files, the log sources and the chainloader that adds the plugins to the game, the members
// this project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // A plugin logs under its name and keeps its settings in "<GUID>.cfg" in the config folder

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // BepInEx/config under the game's folder, which is the working directory

        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        // Each plugin class of the assembly goes onto the one manager object, which wakes it

        public static void Load(Assembly assembly)
        {
            if (ManagerObject == null)
                ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var type in assembly.GetTypes().Where(type =>
                         type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null))
                ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    // The settings file: a setting bound takes the value the file holds, and every bind and change
    // writes the file back with each setting under its section and description

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> held = new Dictionary<string, string>();
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                    section = line.Trim().Trim('[', ']');
                else if (!line.StartsWith("#") && equals > 0)
                    held[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "/" + key;
            if (entries.TryGetValue(id, out var bound))
                return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (held.TryGetValue(id, out string text))
                entry.Text = text;
            entries[id] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.Values.GroupBy(entry => entry.Section).SelectMany(section =>
                new[] { "[" + section.Key + "]", "" }.Concat(section.SelectMany(entry =>
                    new[] { "## " + entry.Description, entry.Key + " = " + entry.Text, "" }))));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value))
                    return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            set => this.value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value)
                : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to the console with its level and the source's name

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info   ", data);

        public void LogWarning(object data) => Log("Warning", data);

        void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
