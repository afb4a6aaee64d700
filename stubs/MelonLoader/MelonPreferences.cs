// Stand-in for MelonLoader's MelonPreferences (UserData/MelonPreferences.cfg, TOML, one table per category) - only what the mod uses.
using System.Globalization;
using MelonLoader.Utils;
using Tomlyn;
using Tomlyn.Model;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();
        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = _categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category(identifier, display_name ?? identifier, ReadFile().TryGetValue(identifier, out var t) ? t as TomlTable : null);
            _categories.Add(c);
            return c;
        }

        // Forgets every category (MelonHost.Start calls it, so each start reads its own UserData folder).
        internal static void Reset() => _categories.Clear();

        internal static TomlTable ReadFile()
        {
            string path = FilePath;
            if (!File.Exists(path)) return new TomlTable();
            try { return TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(path)) ?? new TomlTable(); }
            catch (Exception e)
            {
                MelonLogger.Write("Warning", "MelonLoader", $"Couldn't read {path}: {e.Message}");
                return new TomlTable();
            }
        }

        internal static void WriteFile(TomlTable model)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, TomlSerializer.Serialize(model));
        }
    }

    public sealed class MelonPreferences_Category
    {
        readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();
        readonly TomlTable _loaded;
        public string Identifier { get; }
        public string DisplayName { get; }
        public IReadOnlyList<MelonPreferences_Entry> Entries => _entries;

        internal MelonPreferences_Category(string identifier, string displayName, TomlTable loaded)
        { Identifier = identifier; DisplayName = displayName; _loaded = loaded; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            int at = _entries.FindIndex(x => x.Identifier == identifier);
            if (at >= 0 && _entries[at] is MelonPreferences_Entry<T> same) return same;
            var e = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name ?? identifier, description);
            if (_loaded != null && _loaded.TryGetValue(identifier, out object raw) && MelonPreferences_Entry<T>.FromToml(raw, out T v)) e.Value = v;
            if (at >= 0) _entries[at] = e; else _entries.Add(e);
            return e;
        }

        public MelonPreferences_Entry GetEntry(string identifier) => _entries.FirstOrDefault(x => x.Identifier == identifier);

        // Writes this category's table (every entry) into the file, keeping the file's other tables.
        public void SaveToFile(bool printmsg = true)
        {
            var model = MelonPreferences.ReadFile();
            var table = new TomlTable();
            foreach (var e in _entries) table[e.Identifier] = e.ToToml();
            if (model.TryGetValue(Identifier, out var t) && t is TomlTable old)
                foreach (var kv in old) if (!table.ContainsKey(kv.Key)) table[kv.Key] = kv.Value;
            model[Identifier] = table;
            MelonPreferences.WriteFile(model);
            if (printmsg) MelonLogger.Write("Msg", "MelonLoader", $"Preferences saved to {MelonPreferences.FilePath}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public MelonPreferences_Category Category { get; }
        public string Identifier { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }
        protected MelonPreferences_Entry(MelonPreferences_Category category, string identifier, string displayName, string description)
        { Category = category; Identifier = identifier; DisplayName = displayName; Description = description; }
        internal abstract object ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; }
        public override object BoxedValue => Value;

        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue, string displayName, string description)
            : base(category, identifier, displayName, description) { DefaultValue = defaultValue; Value = defaultValue; }

        /// <summary>
        /// Only int, long, float, double and bool become TOML numbers or booleans. Any other type,
        /// enums included, is written as its invariant string. A float goes through its round-trip
        /// text, so 0.1f is stored as 0.1, not as 0.10000000149011612.
        /// </summary>
        internal override object ToToml() => Value switch
        {
            int i => (long)i,
            long l => l,
            float f => double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            double d => d,
            bool b => b,
            null => "",
            _ => Convert.ToString(Value, CultureInfo.InvariantCulture)
        };

        // Converts a value read from the file to T; false (the default stays) when it does not fit.
        internal static bool FromToml(object raw, out T value)
        {
            value = default;
            object v = null;
            Type t = typeof(T);
            // Only int, long, float, double, bool and string values load from the file. For any
            // other T the stored value is ignored and the default stays, though MelonLoader's own
            // preferences also read types such as enums. An int outside the Int32 range is
            // rejected too, for example 3000000000 leaves the default in place.
            if (t == typeof(int) && raw is long l && l >= int.MinValue && l <= int.MaxValue) v = (int)l;
            else if (t == typeof(long) && raw is long l2) v = l2;
            else if (t == typeof(float) && (raw is double || raw is long)) v = Convert.ToSingle(raw, CultureInfo.InvariantCulture);
            else if (t == typeof(double) && (raw is double || raw is long)) v = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            else if (t == typeof(bool) && raw is bool b) v = b;
            else if (t == typeof(string) && raw is string s) v = s;
            if (v == null) return false;
            value = (T)v;
            return true;
        }
    }
}
