/*
 * Loads a map from integer code to description text out of the [TableDescription] section of an
 * INI-style file, and builds a fallback label for codes with no entry. Load decodes the whole file
 * with strict UTF-8 and then code page 1251, hands each text to Parse, and keeps the first result
 * that has entries. A missing file, or one that no encoding decodes into entries, yields an empty
 * map rather than null. GetDescription works on a map the caller got from Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuavaRix.Services
{
    public static class CalibrationService
    {
        private const string SectionName = "TableDescription";

        public static Dictionary<int, string> Load(string filePath = "TabDescr.ini")
        {
            Dictionary<int, string> dict = new Dictionary<int, string>();
            if (!File.Exists(filePath)) return dict;

            // Пробуем UTF-8 и Windows-1251
            Encoding[] encodings = { new UTF8Encoding(false, true), Encoding.GetEncoding(1251) };
            // The first encoding whose parse yields at least one entry wins. Strict UTF-8 throws on
            // 1251 text, which is then read as 1251; 1251 first would garble every UTF-8 file.
            foreach (Encoding enc in encodings)
            {
                // A decoding exception is swallowed and the loop moves on to the next encoding.
                try
                {
                    string content = File.ReadAllText(filePath, enc);
                    dict = Parse(content);
                    if (dict.Count > 0) return dict;
                }
                catch { }
            }
            // Reached only when no attempt produced an entry, so the map returned here is always
            // empty.
            return dict;
        }

        private static Dictionary<int, string> Parse(string content)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            bool inSection = false;

            // Splitting on both CR and LF with RemoveEmptyEntries keeps a CRLF pair from producing
            // an empty line between two real lines.
            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith(";") || line.StartsWith("#")) continue;

                // Any header switches the section flag, so keys under a later, different section
                // are ignored until [TableDescription] appears again.
                if (line.StartsWith("["))
                {
                    string section = line.TrimStart('[').TrimEnd(']').Trim();
                    inSection = section.Equals(SectionName, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (inSection)
                {
                    int eq = line.IndexOf('=');
                    // eq > 0 requires some text before '='; lines without '=' or starting with it
                    // are skipped.
                    if (eq > 0)
                    {
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        // Keys that are not integers are dropped, and a repeated code keeps its
                        // last value; e.g. "12 = text" stores 12 → "text".
                        if (int.TryParse(key, out int ks))
                            result[ks] = value;
                    }
                }
            }
            return result;
        }

        public static string GetDescription(Dictionary<int, string> dict, int ks, int tableNum)
        {
            if (dict.TryGetValue(ks, out string desc))
                return desc;
            // Example: ks 17, tableNum 3 with no entry gives "Таблица 3  (КС:17)".
            return $"Таблица {tableNum}  (КС:{ks})";
        }
    }
}
