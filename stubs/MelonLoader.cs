// Stand-in for MelonLoader: the mod base class and its info attribute, the console logger, coroutines
// stepped once a frame, and preferences kept in UserData/MelonPreferences.cfg beside the running program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        /// <summary>
        /// Only the mod type is kept; MelonLoader's attribute also exposes the name, version,
        /// author and link.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) => SystemType = type;
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Bare text only, with no timestamp, mod name or log file as MelonLoader writes.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);

        public sealed class Instance
        {
            public void Msg(string text) => MelonLogger.Msg(text);
            public void Error(string text) => MelonLogger.Error(text);
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new();

        public static object Start(IEnumerator routine)
        {
            running.Add(routine);
            return routine;
        }

        /// <summary>Called by the host once a frame: each coroutine runs to its next yield.</summary>
        internal static void Step()
        {
            // The yielded value is ignored, so a WaitForSeconds or a nested IEnumerator lasts one
            // frame here, unlike MelonLoader, which honors both.
            foreach (var r in running.ToArray())
                if (!r.MoveNext()) running.Remove(r);
        }
    }

    /// <summary>
    /// The file holds "[Category]" lines, then "Key = value", strings quoted. An entry takes the
    /// stored value when the file has one of its type, else its default.
    /// </summary>
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new();
        private static Dictionary<string, string> stored;
        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var c = new MelonPreferences_Category(identifier);
            categories.Add(c);
            return c;
        }

        internal static string Stored(string category, string key)
        {
            if (stored == null)
            {
                stored = new();
                string cat = "";
                foreach (var raw in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>())
                {
                    var line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith('[') && line.EndsWith(']')) cat = line[1..^1].Trim();
                    else if (eq > 0) stored[cat + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
            return stored.GetValueOrDefault(category + "." + key);
        }

        public static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, categories.SelectMany(c =>
                c.entries.Select(e => $"{e.Identifier} = {e.Text}").Prepend($"[{c.Identifier}]")));
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> entries = new();
        public string Identifier { get; }
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var raw = MelonPreferences.Stored(Identifier, identifier);
            // Only string, bool and float values are read back; an entry of any other type always
            // keeps its default, unlike MelonLoader's TOML file, which stores many types.
            object v = raw == null ? null
                : typeof(T) == typeof(string) ? (raw.Length > 1 && raw[0] == '"' && raw[^1] == '"' ? raw[1..^1] : null)
                : typeof(T) == typeof(bool) ? (bool.TryParse(raw, out var b) ? b : null)
                : typeof(T) == typeof(float) ? (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null)
                : null;
            var e = new MelonPreferences_Entry<T>(identifier) { Value = v is T t ? t : default_value };
            entries.Add(e);
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier) : base(identifier) { }
        public T Value { get; set; }

        internal override string Text => Value switch
        {
            string s => "\"" + s + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? "",
        };
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData beside the running program, as MelonLoader keeps it beside the game.</summary>
        public static string UserDataDirectory => Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
