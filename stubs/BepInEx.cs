// Stand-in for BepInEx, the mod loader: a loader that creates each [BepInPlugin] class on a game
// object, config files that bind, read back, clamp and save readable settings, and logging through
// listeners to the console and to a disk log file.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>A plug-in: its logger is named after it and its config file is
    /// BepInEx/config/&lt;GUID&gt;.cfg.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] fails here with a NullReferenceException on meta.
            // BepInEx instead throws an InvalidOperationException that names the class.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly List<BaseUnityPlugin> s_plugins = new List<BaseUnityPlugin>();

        /// <summary>The plug-ins loaded and still alive.</summary>
        public static IEnumerable<BaseUnityPlugin> Plugins => s_plugins.Where(p => p != null);

        /// <summary>Sets up logging to the console and to BepInEx/LogOutput.log under the game's
        /// folder, then creates every [BepInPlugin] class of the assemblies on its own game object.</summary>
        public static List<BaseUnityPlugin> Start(string gameRoot, params Assembly[] assemblies)
        {
            Paths.GameRootPath = gameRoot;
            Directory.CreateDirectory(Paths.ConfigPath);
            if (!Logger.Listeners.OfType<DiskLogListener>().Any())
            {
                Logger.Listeners.Add(new ConsoleLogListener());
                Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            }
            var loaded = new List<BaseUnityPlugin>();
            // Plug-ins are made in the order the assemblies list their types, each on its own game
            // object. [BepInDependency] is never read and duplicate GUIDs are not checked. BepInEx
            // sorts plug-ins by dependency, skips those with a missing dependency or a GUID
            // already loaded, and puts them all on one BepInEx_Manager object.
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                var holder = new GameObject("BepInEx_Manager " + type.Name);
                loaded.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            s_plugins.AddRange(loaded);
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Send(object sender, LogEventArgs e)
        {
            foreach (ILogListener listener in Listeners.ToList()) listener.LogEvent(sender, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Send(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Writes every line up to Info to the console.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & LogLevel.Debug) == 0) Console.WriteLine(eventArgs);
        }

        public void Dispose() { }
    }

    /// <summary>Writes every line up to Info to the log file, which it starts anew.</summary>
    public class DiskLogListener : ILogListener
    {
        readonly StreamWriter m_writer;
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public DiskLogListener(string localPath)
        {
            m_writer = new StreamWriter(new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) != 0) m_writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose() => m_writer.Dispose();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken as given. BepInEx throws an ArgumentException when either
        /// holds characters that would break the file, such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The bounds are not checked. BepInEx throws an ArgumentException unless MinValue is below
        /// MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        /// <summary>
        /// Text that does not read keeps the old value with no message. BepInEx logs a warning that
        /// the value could not be parsed and will be ignored.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = ConfigFile.Read(text, SettingType, BoxedValue);
    }

    /// <summary>A bound setting. A new value is clamped to its range; a change fires SettingChanged
    /// and saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { m_value = Clamped(defaultValue); }

        T Clamped(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        public T Value
        {
            get => m_value;
            set
            {
                value = Clamped(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin m_owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public IEnumerable<ConfigEntryBase> Entries => m_entries.Values;

        /// <summary>The value in the file for a setting, bound or not.</summary>
        public bool TryGetText(ConfigDefinition definition, out string text)
        {
            if (m_entries.TryGetValue(definition, out ConfigEntryBase entry)) { text = entry.GetSerializedValue(); return true; }
            return m_orphans.TryGetValue(definition, out text);
        }

        /// <summary>Binds a setting; a value already in the file for that section and key is read back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted and read through Convert.ChangeType. BepInEx throws an
            // ArgumentException for a type its TOML converter does not support.
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            if (m_orphans.TryGetValue(definition, out string text))
            {
                m_orphans.Remove(definition);
                SetWithoutSaving(entry, text);
            }
            // Binding does not write the file here. BepInEx saves after each new binding while
            // SaveOnConfigSet is on.
            return entry;
        }

        public void Reload()
        {
            // Orphans from an earlier read are not cleared, so a key deleted from the file is
            // written back by Save. BepInEx clears its orphaned entries on each reload and raises
            // ConfigReloaded.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(text);
                else m_orphans[definition] = text;
            }
        }

        /// <summary>Writes every section and key with its description, type, default and range.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var text = new StringBuilder();
            if (m_owner != null)
                text.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}").AppendLine($"## Plugin GUID: {m_owner.GUID}").AppendLine();
            var all = m_entries.Keys.Concat(m_orphans.Keys);
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigDefinition definition in section)
                {
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        if (entry.Description.Description.Length > 0) text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + Write(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    text.AppendLine(definition.Key + " = " + (TryGetText(definition, out string value) ? value : "")).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Sets an entry from text without writing the file.</summary>
        internal void SetWithoutSaving(ConfigEntryBase entry, string text)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { entry.SetSerializedValue(text); }
            finally { SaveOnConfigSet = save; }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Booleans come out as True or False, and strings are written unchanged. BepInEx writes
        /// booleans in lower case and escapes special characters in strings.
        /// </summary>
        internal static string Write(object value) =>
            value is IFormattable f && !(value is Enum) ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        /// <summary>The text read as the setting's type; text that does not read keeps the old value.</summary>
        internal static object Read(string text, Type type, object fallback)
        {
            try
            {
                if (type == typeof(string)) return text;
                if (type.IsEnum) return Enum.Parse(type, text, true);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }
    }
}
