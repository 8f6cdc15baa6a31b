// Stand-in for the BepInEx loader (not BepInEx's code): a config file of [Section] / Key = value lines, read and written for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        internal readonly string Section, Key;
        internal abstract Type SettingType { get; }
        internal abstract object BoxedDefault { get; }
        internal abstract object Boxed { get; set; } // sets without saving (used when reading the file)

        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; }
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // Every change of value saves the file at once here; BepInEx saves only while its
                // SaveOnConfigSet switch is on (the default) and also raises a SettingChanged
                // event, which this stub does not have.
                ConfigFile.Save();
            }
        }
        internal override Type SettingType => typeof(T);
        internal override object BoxedDefault => DefaultValue;
        internal override object Boxed { get => value; set => this.value = (T)value; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = value = defaultValue;
        }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values last read from the file; keys nobody bound are kept and written back.
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ValueText.Check(typeof(T));
            var old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out var text)) Apply(entry, text);
            else Save();
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            Read();
            foreach (var e in entries)
                if (fileValues.TryGetValue((e.Section, e.Key), out var text)) Apply(e, text);
        }

        static void Apply(ConfigEntryBase e, string text)
        {
            try { e.Boxed = ValueText.Parse(text, e.SettingType); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Console.WriteLine($"[Warning:BepInEx] Config value '{text}' of [{e.Section}] {e.Key} is not a valid {e.SettingType.Name}; keeping {ValueText.Format(e.Boxed)}");
            }
        }

        void Read()
        {
            fileValues.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var rows = entries.Select(e => (section: e.Section, key: e.Key, entry: e, text: ValueText.Format(e.Boxed)))
                .Concat(fileValues.Where(kv => !entries.Any(e => e.Section == kv.Key.Item1 && e.Key == kv.Key.Item2))
                    .Select(kv => (section: kv.Key.Item1, key: kv.Key.Item2, entry: (ConfigEntryBase)null, text: kv.Value)));
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            foreach (var group in rows.GroupBy(r => r.section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (var r in group)
                {
                    sb.Append('\n');
                    if (r.entry != null)
                    {
                        foreach (var line in r.entry.Description.Description.Split('\n').Where(l => l.Length > 0))
                            sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(r.entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ValueText.Format(r.entry.BoxedDefault)).Append('\n');
                        if (r.entry.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(r.entry.SettingType))).Append('\n');
                    }
                    sb.Append(r.key).Append(" = ").Append(r.text).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // The text form of each supported setting type; floats and ints in the invariant culture, colours as RGBA hex.
    static class ValueText
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void Check(Type t)
        {
            // Only bool, int, float, string, enums and Color are accepted here, and any other type
            // throws; BepInEx's own type converters also handle further types such as double, long
            // and Vector3.
            if (t != typeof(bool) && t != typeof(int) && t != typeof(float) && t != typeof(string) && !t.IsEnum && t != typeof(Color))
                throw new ArgumentException("Config settings of type " + t.Name + " are not supported");
        }

        internal static string Format(object v) => v switch
        {
            bool b => b ? "true" : "false",
            int i => i.ToString(Inv),
            float f => f.ToString(Inv),
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
            Enum e => e.ToString(),
            Color c => Byte(c.r) + Byte(c.g) + Byte(c.b) + Byte(c.a),
            _ => "",
        };

        static string Byte(float x) => ((int)Math.Round(Math.Max(0f, Math.Min(1f, x)) * 255f)).ToString("X2");

        internal static object Parse(string text, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, Inv);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, Inv);
            if (t == typeof(string)) return Unescape(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            var hex = text.TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("expected RRGGBB or RRGGBBAA");
            float C(int i) => i < hex.Length ? int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, Inv) / 255f : 1f;
            return new Color(C(0), C(2), C(4), C(6));
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }
    }
}
