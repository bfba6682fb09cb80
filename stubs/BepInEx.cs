// Stand-in for the BepInEx loader: a plain loader, logger and keyboard shortcut, and a config file that does
// its real work (bind, reload, save).
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped here. BepInEx keeps them as DependencyGUID and Flags, and its
        /// chainloader does not load a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        }

        public BepInPlugin Info { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The host sets the config folder before it starts any plug-in.
        public static string ConfigPath { get; set; } = "";
    }

    public static class ThreadingHelper
    {
        // Runs what it is handed at once, on the thread that hands it over.
        public static ISynchronizeInvoke SynchronizingObject { get; } = new Immediate();

        private class Immediate : ISynchronizeInvoke
        {
            /// <summary>
            /// This is always false here. BepInEx reports true off Unity's main thread and runs the
            /// delegate on that thread instead.
            /// </summary>
            public bool InvokeRequired => false;
            public IAsyncResult BeginInvoke(Delegate method, object?[]? args) => Task.FromResult(Invoke(method, args));
            public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;
            public object? Invoke(Delegate method, object?[]? args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly GameObject ManagerObject = new("BepInEx_Manager");

        public static readonly List<BaseUnityPlugin> Plugins = new();

        /// <summary>
        /// BepInEx's Start takes no types: it scans its plugins folder and orders plug-ins by their
        /// dependencies. This only adds the given types, in the given order, with no checks.
        /// </summary>
        public static void Start(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes) Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, Type settingType)
        {
            Definition = definition;
            Description = description;
            SettingType = settingType;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal object Parse(string text) => TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text)!;

        internal string Serialize() => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue)!;
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(ConfigDefinition definition, T value, ConfigDescription description)
            : base(definition, description, typeof(T)) => Value = value;

        /// <summary>
        /// This is a plain property here. In BepInEx, setting Value clamps it to AcceptableValues,
        /// raises SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue { get => Value!; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();

        public ConfigFile(string configPath) => ConfigFilePath = configPath;

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding a definition that is already bound makes a new entry here that replaces the old
        /// one. BepInEx instead returns the entry it already holds.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription ?? new(""));
            if (Read().TryGetValue(entry.Definition, out var text)) entry.Value = (T)entry.Parse(text);
            entries[entry.Definition] = entry;
            Save();
            return entry;
        }

        // Every value is read before any is set, so a file it cannot read leaves all entries as they are.
        public void Reload()
        {
            var values = Read();
            var read = entries.Values.Where(e => values.ContainsKey(e.Definition))
                .Select(e => (Entry: e, Value: e.Parse(values[e.Definition]))).ToList();
            foreach (var (entry, value) in read) entry.BoxedValue = value;
        }

        public void Save()
        {
            var text = new System.Text.StringBuilder();
            foreach (var section in entries.Values.GroupBy(e => e.Definition.Section))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var entry in section)
                    text.Append($"## {entry.Description.Description}\n{entry.Definition.Key} = {entry.Serialize()}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (equals > 0) values[new(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                else throw new FormatException($"Cannot read the line '{line}' of {ConfigFilePath}");
            }
            return values;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
    }
}
