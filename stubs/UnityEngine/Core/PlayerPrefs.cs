// Stand-in for the Unity engine: PlayerPrefs, kept in the file PlayerPrefs.txt in the data folder
// (one "key<TAB>value" a line), written by Save() and on Application.Quit.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_File;

        static Dictionary<string, string> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
                // Values are cached per file path, so a new data folder loads that folder's file
                // and drops unsaved values; Unity keeps prefs in a platform store not tied to
                // persistentDataPath.
                if (s_Values != null && s_File == file) return s_Values;
                s_File = file;
                s_Values = new Dictionary<string, string>();
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) s_Values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return s_Values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out string s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in Values) sb.Append(p.Key).Append('\t').Append(p.Value).Append('\n');
            File.WriteAllText(s_File, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>Forgets unsaved values; the file is read again on the next use.</summary>
        internal static void Reset() { s_Values = null; }
    }
}
