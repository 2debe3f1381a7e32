// Stand-in for the BepInEx loader (IL2CPP flavour): the plug-in base class, its attribute, the
// settings file (the loader's .cfg text: [Section], "Key = Value", descriptions as comments), the
// log source and the loader's folders. Only what the plug-in calls; the host program in stubs/Host
// plays the loader itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    /// <summary>The loader's folders, all under the game folder's BepInEx/.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = "";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        /// <summary>Set by the host before any plug-in is loaded.</summary>
        public static void SetGameRoot(string gameRoot) => GameRootPath = Path.GetFullPath(gameRoot);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>A plug-in: the loader makes one, hands it its log and settings, and calls Load.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false, meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] message" to the console and to BepInEx/LogOutput.log.</summary>
    public class ManualLogSource
    {
        private static readonly object Lock = new();
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            string line = $"[{level}:{SourceName,10}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                if (Paths.GameRootPath.Length == 0) return;
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The real loader keeps its interpolated-string log handlers here; the plug-in imports the
    // namespace but calls nothing in it, so the plain string overloads above serve.
    internal static class Namespace { }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's settings file: read when made and on Reload, written after every Bind.</summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        // Values read from the file, by section and key, bound or not.
        private readonly Dictionary<(string, string), string> _values = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_values.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take the values it holds.</summary>
        public void Reload()
        {
            _values.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in _entries)
                if (_values.TryGetValue((e.Section, e.Key), out string text)) e.SetSerializedValue(text);
        }

        /// <summary>Writes every bound entry, and keeps the values of entries nobody bound.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var sections = _entries.Select(e => e.Section).Concat(_values.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append($"[{section}]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    foreach (string l in (e.Description.Description ?? "").Split('\n')) sb.Append("## ").Append(l).Append('\n');
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {e.SerializeValue(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) sb.Append($"# Acceptable values: {e.Description.AcceptableValues}\n");
                    sb.Append($"{e.Key} = {e.SerializeValue(e.BoxedValue)}\n\n");
                }
                foreach (var kv in _values.Where(kv => kv.Key.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Item2)))
                    sb.Append($"{kv.Key.Item2} = {kv.Value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string SerializeValue(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Text that can't be read as the setting's type leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), defaultValue, description) => Value = defaultValue;

        /// <summary>A value the description's acceptable values refuse falls back to the default.</summary>
        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues == null || Description.AcceptableValues.IsValid(value) ? value : (T)DefaultValue;
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public T[] AcceptableValues { get; }
        public override bool IsValid(object value) => value is T t && AcceptableValues.Contains(t);
        public override string ToString() => string.Join(", ", AcceptableValues);
    }
}
