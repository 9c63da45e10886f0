// Stand-in for MelonLoader's preferences: categories of typed entries, saved to
// UserData/MelonPreferences.cfg in a plain text form of its own ([Category], then
// "Identifier = value" lines, invariant culture) and read back when an entry is created.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> Categories = new();

        static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            // A new start creates its categories anew, with what the file holds for them.
            Categories.RemoveAll(c => c.Identifier == identifier);
            var category = new MelonPreferences_Category(identifier, ReadSaved(identifier));
            Categories.Add(category);
            return category;
        }

        public static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            using var writer = new StreamWriter(FilePath);
            foreach (var category in Categories)
            {
                writer.WriteLine("[" + category.Identifier + "]");
                foreach (var entry in category.Entries)
                    writer.WriteLine(entry.Identifier + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            }
        }

        static Dictionary<string, string> ReadSaved(string identifier)
        {
            var saved = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return saved;
            string section = null;
            foreach (string raw in File.ReadLines(FilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (section == identifier && eq > 0) saved[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return saved;
        }
    }

    public sealed class MelonPreferences_Category
    {
        readonly Dictionary<string, string> saved;

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved)
        {
            Identifier = identifier; this.saved = saved;
        }

        public string Identifier { get; }
        internal List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>
        /// The description argument is neither stored nor written to the file in this stub;
        /// MelonLoader keeps it with the entry and writes it into MelonPreferences.cfg as a
        /// comment.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string description = null)
        {
            T value = defaultValue;
            if (saved.TryGetValue(identifier, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new MelonPreferences_Entry<T>(identifier) { Value = value };
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public string Identifier { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier) : base(identifier) { }

        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }
}
