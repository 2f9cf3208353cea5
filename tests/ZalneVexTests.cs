/*
 * Checks the Setting singleton, which keeps typed values, string lists and hashtables in sections
 * of an INI file at FileName. Also checks that Secret decrypts what it encrypted, both with its
 * default key and with a key that is passed in. Each setting test writes to a section with a new
 * GUID in its name, because all these tests use the same singleton and its file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;
using zalneVex;
using zalneVex.Model;

namespace Tests
{
    public class ZalneVexTests
    {
        [Fact]
        public void SettingKeepsEachValueTypeInItsIniFile()
        {
            var setting = Setting.Instance;
            var section = "Types" + Guid.NewGuid().ToString("N");
            var date = new DateTime(2024, 2, 29, 13, 14, 15);
            // The string contains '=' and ';' and still reads back whole.
            setting.Set(section, "String", "Data Source=srv;Initial Catalog=db");
            setting.Set(section, "Int", 42);
            setting.Set(section, "Double", 2.5);
            setting.Set(section, "Bool", true);
            // The date has seconds set and reads back equal, so the seconds survive the round
            // trip.
            setting.Set(section, "Date", date);

            Assert.Contains("[" + section + "]", File.ReadAllText(setting.FileName));
            Assert.Equal("Data Source=srv;Initial Catalog=db", setting.GetString(section, "String", null));
            Assert.Equal(42, setting.GetInt32(section, "Int", 0));
            Assert.Equal(2.5, setting.GetDouble(section, "Double", 0));
            Assert.True(setting.GetBoolean(section, "Bool", false));
            Assert.Equal(date, setting.GetDateTime(section, "Date", DateTime.MinValue));
            Assert.Equal(7, setting.GetInt32(section, "Missing", 7));
            // A value that does not parse as an integer gives the default, just as a missing key
            // does.
            Assert.Equal(7, setting.GetInt32(section, "String", 7));
        }

        [Fact]
        public void SettingSectionsHoldHashtablesAndListsWithoutDuplicates()
        {
            var setting = Setting.Instance;
            var section = "List" + Guid.NewGuid().ToString("N");
            // Duplicates are dropped on write and the first order is kept, so the list reads back
            // as a, b, c.
            setting.Set(section, new List<string> { "a", "b", "a", "c" });
            Assert.Equal(new[] { "a", "b", "c" }, setting.GetStringList(section));
            // Setting a list again replaces the section's earlier entries.
            setting.Set(section, new List<string> { "z" });
            Assert.Equal(new[] { "z" }, setting.GetStringList(section));

            var table = "Table" + Guid.NewGuid().ToString("N");
            setting.Set(table, new Hashtable { { "one", 1 }, { "two", "zwei" } });
            var read = setting.GetHashtable(table);
            Assert.Equal(2, read.Count);
            // Hashtable values come back as strings, so the integer 1 reads as "1".
            Assert.Equal("1", read["one"]);
            Assert.Equal("zwei", read["two"]);
            // A section that was never written reads as an empty list, not as null.
            Assert.Empty(setting.GetStringList("NoSuchSection" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void SecretDecryptsWhatItEncrypted()
        {
            var encrypted = Secret.Encrypt("sa password");
            // The output differs from the input, and Decrypt turns it back into the input.
            Assert.NotEqual("sa password", encrypted);
            Assert.Equal("sa password", Secret.Decrypt(encrypted));

            // A different key gives different output, and decrypting needs that same key.
            var withKey = Secret.Encrypt("sa password", "other key");
            Assert.NotEqual(encrypted, withKey);
            Assert.Equal("sa password", Secret.Decrypt(withKey, "other key"));
        }
    }
}
