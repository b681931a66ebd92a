// Stand-in for RAGE Plugin Hook's Rage.dll: InitializationFile, a real INI file on disk ([Section] and
// key=value lines, case-insensitive names), opened at exactly the path it is given, as File does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Rage
{
    public class InitializationFile
    {
        public InitializationFile(string fileName) { FileName = fileName; }

        public string FileName { get; private set; }

        /// <summary>Creates the file (and its folder) when it is absent.</summary>
        public void Create()
        {
            if (File.Exists(FileName)) return;
            string folder = Path.GetDirectoryName(Path.GetFullPath(FileName));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(FileName, "");
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            List<string> lines = Lines();
            int at = Find(lines, section, key);
            if (at < 0) return defaultValue;
            string line = lines[at];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            string v = ReadString(section, key, null);
            bool b;
            if (bool.TryParse(v, out b)) return b;
            return v == "1" ? true : v == "0" ? false : defaultValue;
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            int i;
            return int.TryParse(ReadString(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        public float ReadSingle(string section, string key, float defaultValue)
        {
            float f;
            return float.TryParse(ReadString(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : defaultValue;
        }

        /// <summary>Sets key=value in the section (added when absent), keeping every other line.</summary>
        public void Write(string section, string key, object value)
        {
            IFormattable formattable = value as IFormattable;
            string text = formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
            List<string> lines = Lines();
            int at = Find(lines, section, key);
            if (at >= 0) lines[at] = key + "=" + text;
            else
            {
                int head = lines.FindIndex(l => IsSection(l, section));
                if (head < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + text); }
                else
                {
                    int end = head + 1;
                    for (int i = head + 1; i < lines.Count && !lines[i].Trim().StartsWith("["); i++)
                        if (lines[i].Trim().Length > 0) end = i + 1;
                    lines.Insert(end, key + "=" + text);
                }
            }
            File.WriteAllLines(FileName, lines);
        }

        List<string> Lines() { return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName)) : new List<string>(); }

        static bool IsSection(string line, string section)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]") && string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
        }

        static int Find(List<string> lines, string section, string key)
        {
            bool inside = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[")) { inside = IsSection(line, section); continue; }
                int eq = line.IndexOf('=');
                if (inside && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}
