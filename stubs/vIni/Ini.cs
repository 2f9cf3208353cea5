/*
 * Stand-in for the vIni library, whose Ini class zalneVex.Setting uses and no registry serves: a
 * small working replacement with only the members Setting calls. It keeps an ini file on top of
 * ini-parser-netstandard, reading the file on each call and writing it back on each change.
 * Numbers and dates are written in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IniParser;
using IniParser.Model;

namespace vIni
{
    public class Ini
    {
        private readonly string _fileName;
        private readonly FileIniDataParser _parser = new FileIniDataParser();

        public Ini(string fileName)
        {
            _fileName = fileName;
        }

        private IniData Load()
        {
            return File.Exists(_fileName) ? _parser.ReadFile(_fileName) : new IniData();
        }

        public void Write(string section, string key, string value)
        {
            var data = Load();
            data.Sections.AddSection(section);
            data[section][key] = value;
            _parser.WriteFile(_fileName, data);
        }

        public void Write(string section, string key, int value)
        {
            Write(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Write(string section, string key, double value)
        {
            Write(section, key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public void Write(string section, string key, bool value)
        {
            Write(section, key, value.ToString());
        }

        public void Write(string section, string key, DateTime value)
        {
            Write(section, key, value.ToString("o", CultureInfo.InvariantCulture));
        }

        public void Write(string section, string key, object value)
        {
            Write(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public void EraseSection(string section)
        {
            var data = Load();
            data.Sections.RemoveSection(section);
            _parser.WriteFile(_fileName, data);
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            var keys = Load()[section];
            return keys != null && keys.ContainsKey(key) ? keys[key] : defaultValue;
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            int value;
            return int.TryParse(ReadString(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public double ReadDouble(string section, string key, double defaultValue)
        {
            double value;
            return double.TryParse(ReadString(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public bool ReadBool(string section, string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ReadString(section, key, null), out value) ? value : defaultValue;
        }

        public DateTime ReadDate(string section, string key, DateTime defaultValue)
        {
            DateTime value;
            return DateTime.TryParse(ReadString(section, key, null), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The keys of the section, in file order; none for a missing section.
        /// </summary>
        public List<string> ReadSection(string section)
        {
            var keys = Load()[section];
            return keys == null ? new List<string>() : keys.Select(key => key.KeyName).ToList();
        }
    }
}
