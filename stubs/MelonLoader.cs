// Stand-in for MelonLoader, the mod loader that hosts the mod inside the game: the mod's base class, the
// loggers (a line each on the console) and preferences kept as plain "[Category]" and
// "Identifier = value" lines in UserData/MelonPreferences.cfg.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        protected MelonMod()
        {
            LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetName().Name);
        }

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// MelonLoader's real logger also timestamps each line and writes it to its log file. This
        /// stub only writes the bare text to the console.
        /// </summary>
        public static void Msg(string text) { System.Console.WriteLine(text); }

        public static void Warning(string text) { System.Console.WriteLine("[WARNING] " + text); }

        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) { MelonLogger.Msg("[" + _name + "] " + text); }

            public void Warning(string text) { MelonLogger.Warning("[" + _name + "] " + text); }
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, Dictionary<string, string>> _saved;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        internal static T Load<T>(string category, string identifier, T defaultValue)
        {
            if (!Saved().TryGetValue(category, out Dictionary<string, string> values) || !values.TryGetValue(identifier, out string text)) return defaultValue;
            try
            {
                return typeof(T).IsEnum ? (T)System.Enum.Parse(typeof(T), text, true) : (T)System.Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch { return defaultValue; }
        }

        internal static void Save()
        {
            Dictionary<string, Dictionary<string, string>> saved = Saved();
            foreach (MelonPreferences_Category category in Categories)
            {
                if (!saved.ContainsKey(category.Identifier)) saved[category.Identifier] = new Dictionary<string, string>();
                foreach (MelonPreferences_Entry entry in category.Entries) saved[category.Identifier][entry.Identifier] = entry.ValueText;
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, string>> category in saved)
            {
                lines.Add("[" + category.Key + "]");
                foreach (KeyValuePair<string, string> value in category.Value) lines.Add(value.Key + " = " + value.Value);
                lines.Add(string.Empty);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, lines);
        }

        // The file as it was read, updated with every entry saved since.
        private static Dictionary<string, Dictionary<string, string>> Saved()
        {
            if (_saved != null) return _saved;
            _saved = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return _saved;
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    _saved[line.Substring(1, line.Length - 2).Trim()] = section;
                }
                else if (section != null && equals > 0) section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return _saved;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly string Identifier;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, MelonPreferences.Load(Identifier, identifier, default_value));
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// printmsg is ignored here and nothing is logged, while MelonLoader reports the save when
        /// it is true.
        /// </summary>
        public void SaveToFile(bool printmsg) { MelonPreferences.Save(); }
    }

    public abstract class MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        internal string Identifier { get; }
        internal abstract string ValueText { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) { Value = value; }

        public T Value { get; set; }

        internal override string ValueText => System.Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// In MelonLoader this folder sits under the game directory and cannot be set. Here it
        /// follows the current working directory and can be reassigned.
        /// </summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
