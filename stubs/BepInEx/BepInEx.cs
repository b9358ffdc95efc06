// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin, the Chainloader that
// loads a plug-in type (dependencies checked, PluginInfos recorded, the plug-in added to a
// GameObject), ConfigFile/ConfigEntry over "<config folder>/<GUID>.cfg", and ManualLogSource.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // BepInEx's BaseUnityPlugin throws when the BepInPlugin attribute is missing; this
            // stub falls back to the type name for the log source and the config file.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
            static readonly ManualLogSource log = new("BepInEx");

            /// <summary>Records a plug-in that is present without a type of its own here (a library the loader already loaded).</summary>
            public static void Provide(string guid, string name, string version) =>
                PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };

            /// <summary>Loads a plug-in type as the loader does; null when it is refused.</summary>
            public static BaseUnityPlugin Load(Type type, GameObject manager)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) { log.LogError($"{type.Name} has no BepInPlugin attribute; skipped"); return null; }
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                    if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    {
                        log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {dep.DependencyGUID}");
                        return null;
                    }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                return info.Instance;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line written, for whoever reads the log back.</summary>
        public static event Action<string> LineWritten;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            // Writes straight to the console; in BepInEx, log lines go out through the registered
            // log listeners instead.
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Every set saves the whole file, even when the value is unchanged, and no SettingChanged
        /// event is raised; BepInEx raises that event on a change and saves only when
        /// SaveOnConfigSet is true.
        /// </summary>
        public T Value { get => value; set { this.value = value; File?.Save(); } }
        internal ConfigFile File;
        public override object BoxedValue { get => value; set => this.value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> stored = new();

        /// <summary>
        /// saveOnInit is ignored here, so a new file is first written by Bind; BepInEx writes it in
        /// the constructor when the argument is true and no file exists.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
        }

        public void Reload()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in entries)
                if (stored.TryGetValue((e.Section, e.Key), out string text) && TryParse(text, e.SettingType, out object v)) e.BoxedValue = v;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key bound again with another type gets a second entry here; BepInEx casts the
            // existing entry and so throws.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, SettingType = typeof(T) };
            entry.BoxedValue = stored.TryGetValue((section, key), out string text) && TryParse(text, typeof(T), out object v) ? v : defaultValue;
            entries.Add(entry);
            entry.File = this;
            Save();
            return entry;
        }

        static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type.IsEnum) { if (!Enum.TryParse(type, text, true, out value)) return false; return true; }
                if (type == typeof(bool)) { if (!bool.TryParse(text, out bool b)) return false; value = b; return true; }
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        static string Format(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    foreach (string l in (e.Description ?? "").Split('\n')) text.Append("## ").Append(l).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    if (e.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
