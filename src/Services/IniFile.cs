/*
 * Reads an INI file into nested dictionaries, section name to key to value, and offers typed
 * lookups that fall back to a caller-given default. Read decodes the file as UTF-8; entries before
 * any header go into the section named "". Section and key lookups ignore case. GetInt, GetDouble
 * and GetBool all go through Get, so a missing section or key reaches their parsers as an empty
 * string and ends in the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuavaRix.Services
{
    internal static class IniFile
    {
        public static Dictionary<string, Dictionary<string, string>> Read(string path)
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // A missing file gives an empty map, without even the "" section; lookups on it return
            // their defaults.
            if (!File.Exists(path)) return result;

            string section = "";
            result[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;

                // A header needs both brackets; "[name" without ']' is treated as an ordinary
                // line.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    // A section repeated later in the file merges into the existing dictionary
                    // instead of replacing it.
                    if (!result.ContainsKey(section))
                        result[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                int eq = line.IndexOf('=');
                // Lines with no '=' or with nothing before it are skipped.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // A key repeated within a section keeps its last value.
                result[section][key] = value;
            }
            return result;
        }

        public static string Get(Dictionary<string, Dictionary<string, string>> ini, string section, string key, string def = "")
        {
            if (ini.TryGetValue(section, out Dictionary<string, string> s) &&
                s.TryGetValue(key, out string v))
                return v;
            return def;
        }

        public static int GetInt(Dictionary<string, Dictionary<string, string>> ini, string section, string key, int def)
        {
            string v = Get(ini, section, key);
            // int.TryParse follows the current culture; text that fails gives def.
            return int.TryParse(v, out int r) ? r : def;
        }

        public static double GetDouble(Dictionary<string, Dictionary<string, string>> ini, string section, string key, double def)
        {
            // Commas become dots before an invariant parse, so "1,5" reads as 1.5; a comma used as
            // a thousands separator also becomes a dot, so "1,000" reads as 1.
            string v = Get(ini, section, key).Replace(',', '.');
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double r) ? r : def;
        }

        public static bool GetBool(Dictionary<string, Dictionary<string, string>> ini, string section, string key, bool def)
        {
            string v = Get(ini, section, key);
            // Only "true" and "false", in any case, are recognised; "1" or "yes" give def.
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase))  return true;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }
    }
}
