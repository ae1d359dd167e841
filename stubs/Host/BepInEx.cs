// Stand-in für BepInEx (BepInEx, .Configuration, .Logging, .Bootstrap): Plugin-Attribute, der Chainloader,
// der Plugins nach ihren Abhängigkeiten lädt, Konfigurationsdateien (.cfg) und Log-Quellen.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// Only the flags form exists here. BepInEx also offers a constructor taking a minimum
        /// dependency version; this stub has no such constructor and does not check versions when
        /// loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Vom Wirt gesetzt: der BepInEx-Ordner dieser Installation.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; internal set; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = meta };
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Lädt die Plugins der gegebenen Assemblies: nach Abhängigkeit sortiert, fehlende harte Abhängigkeit = nicht geladen.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static void Start(params Assembly[] assemblies)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            var found = new Dictionary<string, (Type type, PluginInfo info)>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    found[meta.GUID] = (type, new PluginInfo
                    {
                        Metadata = meta, Location = assembly.Location,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                    });
                }
            Log.LogInfo($"{found.Count} Plugins zu laden");

            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency dep in found[guid].info.Dependencies)
                    if (found.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (string guid in order)
            {
                var (type, info) = found[guid];
                BepInDependency missing = info.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Konnte [{info}] nicht laden, es fehlt die Abhängigkeit {missing.DependencyGUID}.");
                    continue;
                }
                Log.LogInfo($"Lade [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (TargetInvocationException e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Fehler beim Laden von [{info}]: {e.InnerException}");
                }
            }
            Log.LogMessage("Chainloader fertig");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener l in Logger.Listeners.ToList()) l.LogEvent(this, args);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// This stub accepts any section and key text, while BepInEx throws for names containing
        /// characters such as '=', newlines or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when minValue is greater than maxValue; this stub accepts such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// BepInEx throws when the description's acceptable values are for a different type than
        /// the setting. This stub does no such check, so a mismatch only surfaces later, when a
        /// value is clamped.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logger.CreateLogSource("BepInEx").LogWarning($"Wert \"{value}\" für {Definition} ungültig: {e.Message}"); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            // Unlike BepInEx, no SettingChanged event is raised on the entry or the file; only the
            // save happens.
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Eine .cfg-Datei: [Abschnitt] und "Schlüssel = Wert", unbekannte Werte bleiben erhalten.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string raw))
            {
                orphans.Remove(definition);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(raw);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            var all = entries.Keys.Select(d => (d, entries[d].GetSerializedValue(), entries[d]))
                .Concat(orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (definition, value, entry) in group)
                {
                    if (entry != null)
                    {
                        text.Append("## ").Append(entry.Description.Description).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        // BepInEx also writes a line describing the acceptable values or range of
                        // an entry; this stub writes none.
                        text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    }
                    text.Append(definition.Key).Append(" = ").Append(value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value is IFormattable f && !type.IsEnum) return f.ToString(null, CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// IsDown here only requires the listed modifiers to be held. In BepInEx it also returns false
    /// when other modifier keys, such as an extra Shift or Control, are held.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>Die Haupttaste wurde in diesem Frame gedrückt, alle Zusatztasten sind gehalten.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim()).Where(k => k != "Not set").Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
