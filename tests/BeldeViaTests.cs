/*
 * Checks the update-entry parser in beldeVia.Model, which builds an AppVersionForUpdate from nine
 * text fields, and the number-by-number ordering of Version.
 */
using beldeVia.Model;
using Xunit;

namespace Tests
{
    public class BeldeViaTests
    {
        /// <summary>
        /// Only the first row decodes: its third and fourth numbers are empty, yet the title is
        /// "2.1", "beta" gives VersionInfoAllowUse.Beta and "20240131" gives 31 January 2024. Each
        /// other row is refused and carries something odd, such as an all-zero version, an empty,
        /// negative or non-numeric number, a dashed date, an empty file or checksum, or an unknown
        /// allow-use word.
        /// </summary>
        [Theory]
        [InlineData("2", "1", "", "", "20240131", "http://h/a.zip", "abc", "beta", true)]
        [InlineData("0", "0", "0", "0", "20240131", "http://h/a.zip", "abc", "Yes", false)]
        [InlineData("", "1", "0", "0", "20240131", "http://h/a.zip", "abc", "Yes", false)]
        [InlineData("1", "-1", "0", "0", "20240131", "http://h/a.zip", "abc", "Yes", false)]
        [InlineData("1", "x", "0", "0", "20240131", "http://h/a.zip", "abc", "Yes", false)]
        [InlineData("1", "0", "0", "0", "2024-01-31", "http://h/a.zip", "abc", "Yes", false)]
        [InlineData("1", "0", "0", "0", "20240131", "", "abc", "Yes", false)]
        [InlineData("1", "0", "0", "0", "20240131", "http://h/a.zip", "", "Yes", false)]
        [InlineData("1", "0", "0", "0", "20240131", "http://h/a.zip", "abc", "Maybe", false)]
        public void AppVersionForUpdateDecodesOnlyCompleteEntries(string ver1, string ver2, string ver3, string ver4, string date,
            string file, string checksum, string allowUse, bool decoded)
        {
            var version = new AppVersionForUpdate(ver1, ver2, ver3, ver4, date, file, checksum, allowUse, "note");
            Assert.Equal(decoded, version.IssuccessfullyDecoded);
            if (decoded)
            {
                Assert.Equal("2.1", version.Version.Title);
                Assert.Equal(VersionInfoAllowUse.Beta, version.AllowUse);
                Assert.Equal(new System.DateTime(2024, 1, 31), version.Date);
            }
        }

        [Fact]
        public void VersionCompareGoesNumberByNumber()
        {
            var version = new Version(1, 2, 3);
            Assert.Equal(VersionCompare.Equal, version.Compare(new Version(1, 2, 3)));
            Assert.Equal(VersionCompare.RightMore, version.Compare(new Version(1, 2, 4)));
            Assert.Equal(VersionCompare.LeftMore, version.Compare(new Version(1, 1, 9)));
            // 2.0.0 is greater than 1.2.3 although its later numbers are smaller, so the first
            // differing number decides.
            Assert.Equal(VersionCompare.RightMore, version.Compare(new Version(2, 0, 0)));
            // A null argument counts as the smaller side.
            Assert.Equal(VersionCompare.LeftMore, version.Compare(null));
        }
    }
}
