// Stand-in for BepInEx 5, the plug-in loader: BaseUnityPlugin, the plug-in attributes, Paths under
// the working folder, a ConfigFile that reads and writes a real .cfg, logging with listeners, and
// the Chainloader that loads the plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The flags argument is dropped here, unlike BepInEx, which keeps it on the attribute in a
        /// Flags property.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        /// <summary>
        /// The root here is the process's current directory, unlike BepInEx, which takes it from
        /// the folder of the game's executable. Starting the process from another folder therefore
        /// moves every path below it.
        /// </summary>
        public static string GameRootPath => Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A plug-in class without [BepInPlugin] is still built here, named after its type.
            // BepInEx's constructor throws instead, because the attribute is missing.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each [BepInPlugin] class to the manager object, as BepInEx's chainloader does.</summary>
        public static void Start(IEnumerable<Type> pluginTypes)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Types are added in the order given, and neither dependencies nor process filters are
            // checked. BepInEx sorts plug-ins by their dependencies and skips any plug-in whose
            // process filter does not match.
            foreach (Type t in pluginTypes)
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null) continue;
                try
                {
                    ManagerObject.AddComponent(t);
                }
                catch (Exception e) { Logger.CreateLogSource("BepInEx").LogError("Could not load " + t + ": " + e); }
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Writes every line to standard output, as BepInEx's console does.</summary>
    public class ConsoleListener : ILogListener
    {
        private static readonly object gate = new object();
        public void LogEvent(object sender, LogEventArgs e) { lock (gate) Console.Out.WriteLine(e.ToString()); }
        public void Dispose() { }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Send(ManualLogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source);
            ILogListener[] all;
            lock (Listeners) all = Listeners.ToArray();
            foreach (ILogListener l in all) l.LogEvent(source, args);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => Logger.Send(this, level, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        /// <summary>
        /// A value that fails to parse is dropped silently and the entry keeps its old value.
        /// BepInEx also keeps the old value, but logs a warning that names the setting.
        /// </summary>
        public void SetSerializedValue(string text) { try { BoxedValue = ConfigFile.Read(text, SettingType); } catch (Exception) { } }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSet();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file in BepInEx's layout: sections, comments with each description, key = value.</summary>
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path;
            this.owner = owner;
            SaveOnConfigSet = true;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Only an entry of the same T is reused. Binding the same section and key with another
            // type adds a second entry here, where BepInEx throws.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            entries.Add(entry);
            if (orphans.TryGetValue((section, key), out string text)) { orphans.Remove((section, key)); entry.SetSerializedValue(text); }
            // Saves on every new binding whatever SaveOnConfigSet holds. BepInEx saves here only
            // when that flag is set.
            Save();
            return entry;
        }

        internal void OnSet() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                .Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n')
                      .Append("# Setting type: ").Append(e.SettingType.Name).Append('\n')
                      .Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n')
                      .Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section)) sb.Append(o.Key.Item2).Append(" = ").Append(o.Value).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
