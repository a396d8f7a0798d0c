using System;
using System.IO;

namespace Renmera.Common
{
    /// <summary>
    /// Reads settings from an INI file: [Section] headers, key=value lines, ';' or '#' comments.
    /// </summary>
    public static class IniFileUtils
    {
        /// <summary>
        /// The trimmed value of key in section (both case-insensitive); the default when the file,
        /// the section or the key is missing.
        /// </summary>
        public static string GetIniSetting(string file, string section, string key, string defaultValue = "")
        {
            if (!File.Exists(file))
                return defaultValue;

            bool inSection = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;

                if (line[0] == '[' && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int eq = line.IndexOf('=');
                if (inSection && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return defaultValue;
        }
    }
}
