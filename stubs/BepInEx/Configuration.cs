// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of [Section] headers and
// Key = Value lines, read when it's made and written back on every Bind and every change of a value.
// Written from the plugin's calls; no code taken from BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has asked for yet: kept, and written back.</summary>
        readonly List<Unbound> _unbound = new List<Unbound>();

        class Unbound { public string Section, Key, Text; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (System.IO.File.Exists(path)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call adds a new entry, even for a section and key already bound, where BepInEx
        /// hands back the entry bound before; it also saves on every Bind, where BepInEx saves only
        /// when SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            int at = _unbound.FindIndex(u => u.Section == section && u.Key == key);
            if (at >= 0)
            {
                entry.ReadText(_unbound[at].Text);
                _unbound.RemoveAt(at);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        void Read()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                _unbound.RemoveAll(u => u.Section == section && u.Key == key);
                _unbound.Add(new Unbound { Section = section, Key = key, Text = line.Substring(eq + 1).Trim() });
            }
        }

        /// <summary>Writes every setting: sections in bind order, then those only read from the file.</summary>
        public void Save()
        {
            // Sections are written in the order they were first bound, then those only read from
            // the file, and no header naming the plug-in is written; BepInEx orders sections by
            // name and heads the file with the plug-in's name, version and GUID.
            var sb = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Section).Concat(_unbound.Select(u => u.Section)).Distinct())
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                        foreach (string line in entry.Description.Description.Split('\n'))
                            sb.AppendLine("## " + line.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + entry.DefaultText);
                    string range = entry.Description.AcceptableValues?.ToDescriptionString();
                    if (range != null) sb.AppendLine(range);
                    else if (entry.SettingType.IsEnum)
                        sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    sb.AppendLine($"{entry.Key} = {entry.ValueText}").AppendLine();
                }
                foreach (var u in _unbound.Where(u => u.Section == section))
                    sb.AppendLine($"{u.Key} = {u.Text}").AppendLine();
            }
            string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(ConfigFilePath));
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }

        internal abstract string ValueText { get; }
        internal abstract string DefaultText { get; }
        internal abstract void ReadText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), description)
        {
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        /// <summary>Raised after Value changed (and the file was saved).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override string ValueText => ConfigText.ToText(_value);
        internal override string DefaultText => ConfigText.ToText(DefaultValue);

        /// <summary>Takes the value written in the file; one that doesn't parse leaves the default.</summary>
        internal override void ReadText(string text)
        {
            // A text that doesn't parse is dropped silently, and only format, argument and
            // overflow errors are caught; BepInEx catches any error here and logs a warning that
            // the value is ignored.
            try { _value = Clamp((T)ConfigText.FromText(text, typeof(T))); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to the one given.</summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting, or null.</summary>
        public virtual string ToDescriptionString() => null;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are taken unchecked; BepInEx's range throws on a null bound or on bounds
        /// given out of order.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture,
            "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0])
                .Where(k => k != mainKey && k != KeyCode.None).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() =>
            MainKey != KeyCode.None && UnityEngine.Input.GetKeyDown(MainKey) && Modifiers.All(UnityEngine.Input.GetKey);

        /// <summary>The keys as the file has them: "F8", "F8 + LeftControl"; "None" when not set.</summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = (text ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "Not set")
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut other && other.MainKey == MainKey && other.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => (int)MainKey ^ (Modifiers.Count() << 16);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }

    /// <summary>Settings to and from the file's text, in the forms BepInEx writes.</summary>
    static class ConfigText
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only the types below convert; string, double, long and the other types BepInEx's
        /// converter handles throw here.
        /// </summary>
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case int i: return i.ToString(Invariant);
                case float f: return f.ToString(Invariant);
                case Enum e: return e.ToString();
                case Color c: return $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}";
                case Vector2 v: return $"{{\"x\":{Json(v.x)},\"y\":{Json(v.y)}}}";
                case KeyboardShortcut k: return k.ToString();
            }
            throw new ArgumentException($"Type {value.GetType()} is not supported by the config system.");
        }

        internal static object FromText(string text, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, Invariant);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, Invariant);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(Color)) return ParseColor(text);
            if (t == typeof(Vector2)) return new Vector2(JsonField(text, "x"), JsonField(text, "y"));
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new ArgumentException($"Type {t} is not supported by the config system.");
        }

        static int Byte(float f) => (int)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);

        /// <summary>RRGGBBAA or RRGGBB, with or without '#'.</summary>
        static Color ParseColor(string text)
        {
            string hex = text.Trim().TrimStart('#');
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8) throw new FormatException($"'{text}' is not a colour (RRGGBBAA).");
            uint v = uint.Parse(hex, NumberStyles.HexNumber, Invariant);
            return new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
        }

        /// <summary>A float as JSON writes it: always with a decimal point (-1.0).</summary>
        static string Json(float f)
        {
            string s = f.ToString("R", Invariant);
            return s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) >= 0 ? s : s + ".0";
        }

        static float JsonField(string text, string name)
        {
            var m = Regex.Match(text, "\"" + name + "\"\\s*:\\s*([^,}\\s]+)");
            if (!m.Success) throw new FormatException($"'{text}' has no \"{name}\".");
            return float.Parse(m.Groups[1].Value, NumberStyles.Float, Invariant);
        }
    }
}
