using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace cytaRia
{
    public static class FileUtils
    {
        /// <summary>
        /// Reads the key=value lines of an INI file, grouped by section name in file order. Blank
        /// lines and lines starting with ';' or '#' are skipped; keys before the first section
        /// belong to the section named "".
        /// </summary>
        public static IEnumerable<IGrouping<string, KeyValuePair<string, string>>> ReadIniFile(string path)
        {
            var entries = new List<KeyValuePair<string, KeyValuePair<string, string>>>();
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    var pair = new KeyValuePair<string, string>(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim());
                    entries.Add(new KeyValuePair<string, KeyValuePair<string, string>>(section, pair));
                }
            }
            return entries.GroupBy(e => e.Key, e => e.Value);
        }
    }
}
