// Stand-in for BepInEx, the mod loader (a host program, not rebuilt): the plug-in base class with its
// logger, config file and own DLL path, and the attributes a plug-in declares. The config file is a
// working file under BepInEx/config in the current folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { this.MinimumDependencyVersion = MinimumDependencyVersion; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumDependencyVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        void Log(string level, object data) =>
            Console.WriteLine($"[{level,-7}:{SourceName}] " + (data is Exception error ? error.GetType().Name + ": " + error.Message : data));
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void SetSerializedValue(string value)
        {
            var type = DefaultValue.GetType();
            try { BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture); }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                BoxedValue = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        // Sets the value, clamped to the acceptable values, without saving.
        public override object BoxedValue { get => value; set => this.value = (T)(Description?.AcceptableValues?.Clamp(value) ?? value); }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        // The file's entries that no Bind has claimed; Save writes them back.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        void Reload()
        {
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split(new[] { '=' }, 2);
                    OrphanedEntries[new ConfigDefinition(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            else if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var lines = entries.Values.Select(entry => (entry.Definition, description: entry.Description?.Description, value: entry.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(orphan => (Definition: orphan.Key, description: (string)null, value: orphan.Value)))
                .GroupBy(line => line.Definition.Section)
                .SelectMany(section => new[] { "[" + section.Key + "]", "" }
                    .Concat(section.SelectMany(line => (line.description == null ? new string[0] : new[] { "## " + line.description }).Concat(new[] { line.Definition.Key + " = " + line.value, "" }))));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
