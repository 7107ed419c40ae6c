// Stand-in for the BepInEx loader: the chainloader that loads plug-ins from BepInEx/plugins, the plug-in
// base class, config files under BepInEx/config and log sources printing to standard output.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
    }

    // The stand-in's R2API is part of the game's assemblies, so a dependency is always there.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here; the BepInEx chainloader uses its dependency attributes to
        /// order plug-ins and skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string dependencyGuid) { }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.root, "BepInEx", "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string root = AppContext.BaseDirectory;

        // Each plug-in class becomes a component of one manager object kept across scene loads.
        internal static void Start(string gameRoot)
        {
            root = gameRoot;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var file in Directory.GetFiles(Path.Combine(root, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories))
                foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
                    manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                if (line[0] == '[') section = line.Trim('[', ']');
                else if (line.Contains('=')) saved[(section, line.Split('=')[0].Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(group => new[] { $"[{group.Key}]" }.Concat(group.SelectMany(e => new[]
            {
                "", "## " + e.Description.Description, "# Default value: " + e.Text(e.DefaultValue),
                e.Description.AcceptableValues == null ? null : "# Acceptable value range: " + e.Description.AcceptableValues,
                $"{e.Key} = {e.Text(e.BoxedValue)}"
            }.Where(line => line != null))).Append("")));
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        /// <summary>
        /// The bounds are not checked here, whereas BepInEx throws an ArgumentException when the
        /// minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (min, max) = (minValue, maxValue);
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        public override string ToString() => $"From {min} to {max}";
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }
        internal string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            (Section, Key, DefaultValue, Description) = (section, key, defaultValue, description);
            Value = defaultValue;
        }

        // Values outside the acceptable range are clamped.
        public T Value
        {
            get => value;
            // Setting a value here only stores it, possibly clamped; in BepInEx the setter also
            // raises SettingChanged and saves the file when SaveOnConfigSet is on.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue => value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}
