// Stand-in for MelonLoader: the mod base class and its calls, the logger, the MelonInfo
// attribute, the list of loaded melons, and preferences saved to UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> Registered = new List<MelonBase>();
        public MelonInfoAttribute Info { get; internal set; }

        public static MelonBase FindMelon(string name, string author) =>
            Registered.FirstOrDefault(m => m.Info.Name == name && m.Info.Author == author);
    }

    public abstract class MelonMod : MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Writes only to the console, with no timestamp and no log file, unlike MelonLoader's
            /// logger.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    /// <summary>Saved as [Category] sections of key = "value" lines, read back on the next start.</summary>
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var cat = new MelonPreferences_Category(identifier);
            Categories.Add(cat);
            return cat;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (MelonPreferences_Category c in Categories)
            {
                lines.Add("[" + c.Identifier + "]");
                foreach (KeyValuePair<string, Func<string>> e in c.Entries)
                    lines.Add(e.Key + " = \"" + e.Value().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            }
            File.WriteAllLines(FilePath, lines);
        }

        internal static string Load(string category, string key)
        {
            if (!File.Exists(FilePath)) return null;
            string section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                if (section != category || eq < 0 || line.Substring(0, eq).Trim() != key) continue;
                string v = line.Substring(eq + 1).Trim();
                return v.Substring(1, v.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return null;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly Dictionary<string, Func<string>> Entries = new Dictionary<string, Func<string>>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
        internal string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            string saved = MelonPreferences.Load(Identifier, identifier);
            if (saved != null) entry.Value = (T)Convert.ChangeType(saved, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            Entries[identifier] = () => Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
