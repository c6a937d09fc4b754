using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Qualevex.Utilities
{
    /// <summary>
    /// A plain text file of KEY=VALUE lines. Other lines are kept as they are, and every edit or
    /// addition writes the whole file back. Numbers use the invariant culture.
    /// </summary>
    public class ConfigFile
    {
        private string _path;
        private List<string> _lines = new List<string>();

        /// <summary>
        /// Reads the file at path when it exists; a missing file starts empty.
        /// </summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                _lines.AddRange(File.ReadAllLines(path));
            }
        }

        private int IndexOf(string key)
        {
            return _lines.FindIndex(line => line.Contains('=') && line.Split('=')[0].Trim() == key);
        }

        public bool GetConfigVal(string key, ref string value)
        {
            int i = IndexOf(key);
            if (i < 0)
                return false;
            value = _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
            return true;
        }

        public void GetConfigValDefault(string key, ref string value, string defaultValue)
        {
            if (!GetConfigVal(key, ref value))
                value = defaultValue;
        }

        public void GetConfigValDefault(string key, ref double value, double defaultValue)
        {
            string s = null;
            if (!(GetConfigVal(key, ref s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)))
                value = defaultValue;
        }

        public void GetConfigValDefault(string key, ref int value, int defaultValue)
        {
            string s = null;
            if (!(GetConfigVal(key, ref s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)))
                value = defaultValue;
        }

        /// <summary>
        /// Sets the key's value if the key is there.
        /// </summary>
        /// <returns>whether the key was there</returns>
        public bool EditConfigVal(string key, object value)
        {
            int i = IndexOf(key);
            if (i < 0)
                return false;
            _lines[i] = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
            File.WriteAllLines(_path, _lines);
            return true;
        }

        public void AddConfigVal(string key, object value)
        {
            _lines.Add(key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
            File.WriteAllLines(_path, _lines);
        }
    }
}
