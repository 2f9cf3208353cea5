/*
 * Stores and reads application settings through one shared Ini object. That object is bound to a
 * file named after the entry executable, with an .ini extension. Every write swallows exceptions,
 * so a failed write is silent. Scalar reads return the caller's default on error, while the
 * section readers return null. Lists are written as numbered keys after their section is erased,
 * and are read back as distinct values.
 */
namespace zalneVex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using vIni;

    public class Setting
    {
        private readonly Ini _ini;
        private static readonly object SyncRoot = new Object();
        /// <summary>
        /// Marked volatile so the unlocked first check in Instance reads the reference that another
        /// thread published inside the lock.
        /// </summary>
        private static volatile Setting _instance;
        private string _fileName;

        /// <summary>
        /// FileName is read here, so the file path is fixed on the first access to Instance, and
        /// the Ini object is never replaced afterwards.
        /// </summary>
        private Setting()
        {
            _ini = new Ini(FileName);
        }

        public static Setting Instance
        {
            get
            {
                // The outer check skips locking once the instance exists. The inner check stops
                // two threads that both saw null from each constructing an instance.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new Setting();
                        }
                    }
                }

                return _instance;
            }
        }

        public string FileName
        {
            get
            {
                if (String.IsNullOrEmpty(_fileName))
                {
                    // For an entry assembly at C:\app\tool.exe this gives C:\app\tool.ini. The
                    // result is cached, so later calls skip the lookup.
                    _fileName = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, "ini");
                }

                return _fileName;
            }
        }

        /// <summary>
        /// Any exception from the write is discarded, so the caller gets no sign that nothing was
        /// stored. The other Set overloads behave the same way.
        /// </summary>
        public void Set(String section, String key, String value)
        {
            try
            {
                _ini.Write(section, key, value);
            }
            catch (Exception)
            {
            }
        }

        public void Set(String section, String key, Int32 value)
        {
            try
            {
                _ini.Write(section, key, value);
            }
            catch (Exception)
            {
            }
        }

        public void Set(String section, String key, Double value)
        {
            try
            {
                _ini.Write(section, key, value);
            }
            catch (Exception)
            {
            }
        }

        public void Set(String section, String key, Boolean value)
        {
            try
            {
                _ini.Write(section, key, value);
            }
            catch (Exception)
            {
            }
        }

        public void Set(String section, String key, DateTime value)
        {
            try
            {
                _ini.Write(section, key, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each key is cast to String. A non-string key throws, which ends the loop: entries before
        /// it stay written and later ones are silently skipped.
        /// </summary>
        public void Set(String section, Hashtable value)
        {
            try
            {
                foreach (DictionaryEntry item in value)
                {
                    _ini.Write(section, (String)item.Key, item.Value);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Erasing first removes leftover entries from a longer earlier list. Items go to key0,
        /// key1 and so on in list order, so ["a","b"] becomes key0=a, key1=b. A null list throws
        /// only after the erase, which leaves the section empty.
        /// </summary>
        public void Set(String section, List<String> value)
        {
            try
            {
                var i = 0;
                _ini.EraseSection(section);
                foreach (var val in value)
                {
                    _ini.Write(section, string.Format("key{0}", i), val);
                    i++;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The caller's default comes back both when the Ini read falls back to it and when the
        /// read throws.
        /// </summary>
        public String GetString(String section, String key, String defaultvalue)
        {
            try
            {
                return _ini.ReadString(section, key, defaultvalue);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        public Int32 GetInt32(String section, String key, Int32 defaultvalue)
        {
            try
            {
                return _ini.ReadInt32(section, key, defaultvalue);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        public Double GetDouble(String section, String key, Double defaultvalue)
        {
            try
            {
                return _ini.ReadDouble(section, key, defaultvalue);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        public Boolean GetBoolean(String section, String key, Boolean defaultvalue)
        {
            try
            {
                return _ini.ReadBool(section, key, defaultvalue);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        public DateTime GetDateTime(String section, String key, DateTime defaultvalue)
        {
            try
            {
                return _ini.ReadDate(section, key, defaultvalue);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        /// <summary>
        /// Values are read with a null default. The ContainsKey guard keeps the first of any
        /// repeated key name, since Hashtable.Add would throw on a duplicate.
        /// </summary>
        public Hashtable GetHashtable(String section)
        {
            try
            {
                var ret = new Hashtable();
                var keys = _ini.ReadSection(section);
                foreach (var key in keys)
                {
                    String value = _ini.ReadString(section, key, null);
                    if (!ret.ContainsKey(key))
                    {
                        ret.Add(key, value);
                    }
                }

                return ret;
            }
            catch (Exception)
            {
                // On any error this returns null rather than an empty table, so callers must check
                // before enumerating.
                return null;
            }
        }

        public List<String> GetStringList(String section)
        {
            try
            {
                var ret = new List<String>();
                var values = _ini.ReadSection(section);
                // The Where filter runs lazily against ret while it fills, so repeated values keep
                // only their first occurrence: ["x","y","x"] reads back as ["x","y"]. A list saved
                // with duplicates therefore comes back shorter, in the order ReadSection returns
                // the keys.
                foreach (var value in values.Select(key => _ini.ReadString(section, key, null))
                                            .Where(value => !ret.Contains(value)))
                {
                    ret.Add(value);
                }
                return ret;
            }
            catch (Exception)
            {
                // Null, not an empty list, signals failure, so callers must check for it before
                // iterating.
                return null;
            }
        }
    }
}
