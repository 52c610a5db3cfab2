// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): the
// plug-in attributes, a Chainloader that loads plug-ins from the assemblies it is given, .cfg files
// of sections and `Key = value` lines, and a log source that prints to the console. Called members only.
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
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is accepted but ignored here, whereas BepInEx parses it into the plug-in's
        /// metadata.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in class of these assemblies once its hard dependencies are loaded.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            // BepInEx finds plug-ins by scanning its plugins folder; this stub only looks in the
            // assemblies it is given. Here a later plug-in whose GUID is already loaded replaces
            // the earlier entry, where BepInEx skips it.
            var waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (var t in waiting.ToList())
                {
                    if (t.GetCustomAttributes<BepInDependency>().Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID)))
                        continue;
                    waiting.Remove(t);
                    progress = true;
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    PluginInfos[meta.GUID] = ((BaseUnityPlugin)new GameObject(meta.Name).AddComponent(t)).Info;
                }
            }
            foreach (var t in waiting)
                new ManualLogSource("BepInEx").LogError($"Could not load {t.Name}: a hard dependency is missing.");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) fromFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public IEnumerable<ConfigEntryBase> Entries => entries;
        /// <summary>
        /// A section and key that were never bound give null here; BepInEx's indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        /// <summary>The value from the .cfg when it is there, else the default, which is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            // Setting the value saves the file, so only a default is saved here.
            if (fromFile.TryGetValue(section + "." + key, out var text))
                try { entry.BoxedValue = entry.Parse(text); return entry; }
                catch (FormatException) { }
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
                foreach (var section in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine($"[{section.Key}]");
                    foreach (var e in section)
                        w.WriteLine($"\n## {e.Description}\n# Default value: {e.Serialize(e.DefaultValue)}\n{e.Key} = {e.Serialize(e.BoxedValue)}");
                    w.WriteLine();
                }
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile file;
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected abstract Type SettingType { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            this.file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        /// <summary>
        /// Convert.ChangeType stands in for BepInEx's TOML converter, so some types BepInEx reads,
        /// such as enums, fail here. SetSerializedValue also lets a parse failure out to the
        /// caller, where BepInEx catches it and logs a warning.
        /// </summary>
        internal object Parse(string text) => Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        internal string Serialize(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
        protected void Save() => file.Save();

        /// <summary>Sets the value from its text form, as the config menu does, and saves the file.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Parse(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { value = defaultValue; }

        /// <summary>
        /// This setter saves on every set; BepInEx saves only when the value changes and
        /// SaveOnConfigSet is on.
        /// </summary>
        public T Value { get => value; set { this.value = value; Save(); } }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        protected override Type SettingType => typeof(T);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
