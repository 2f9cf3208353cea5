/*
 * Checks the SQL text QueryDepot builds: how database names and paths are escaped where they land,
 * and which columns and properties follow ServerVersion.
 */
using System.Text.RegularExpressions;
using welvoVex;
using Xunit;

namespace Tests
{
    public class QueryDepotTests
    {
        [Fact]
        public void ScriptsEscapeBracketsAndQuotesWhereTheNameLands()
        {
            var depot = new QueryDepot();
            // Outer brackets on a name are removed first; then a closing bracket is doubled inside
            // an identifier and a quote inside a string literal, as "[a]b'c]" shows below.
            Assert.Contains("WHERE [name]='O''Brien')", depot.BaseExistsInInstance("[O'Brien]"));

            var backup = depot.BackupBase("[a]b'c]", @"D:\bak");
            // The backup file is the folder, a backslash, the name and ".bak".
            Assert.Contains(@"BACKUP DATABASE [a]]b'c] TO DISK = 'D:\bak\a]b''c.bak'", backup);
            Assert.Contains("NAME = 'a]b''c-Full Database Backup'", backup);

            var drop = depot.DropDatabase("x]y'z");
            Assert.Contains("WHERE name = N'x]y''z'", drop);
            Assert.Contains("DROP DATABASE [x]]y'z]", drop);

            Assert.StartsWith("USE [a]]b]", depot.IndexStatistic("[a]b]"));

            var restore = depot.RestoreBase("a'b", @"C:\O'Brien.bak", @"D:\data", @"E:\log\");
            // Inside the @SQL literal every quote is doubled once more: the file's one quote
            // becomes four and the name's one quote two.
            Assert.Contains(@"SET @SQL='RESTORE DATABASE [a''b] FROM DISK = N''C:\O''''Brien.bak'' WITH FILE", restore);
            Assert.Contains(@"EXEC ('RESTORE HEADERONLY FROM DISK = N''C:\O''''Brien.bak''')", restore);
            Assert.Contains("WHERE eb.Name<>'a''b'", restore);
            // The data folder gains a trailing backslash, while the log folder, which already ends
            // in one, keeps a single one.
            Assert.Contains(@"TO N''D:\data\'+REPLACE(@PhysicalName", restore);
            Assert.Contains(@"MOVE N'''+REPLACE(@LogicalName,'''','''''')+''' TO N''E:\log\'+REPLACE(@PhysicalName,'''','''''')+''','", restore);
            // A physical file name without a dot keeps its whole name and gets a NULL extension.
            Assert.Contains("[fName]=CASE WHEN PATINDEX('%.%',PhysicalName)<=0 THEN PhysicalName ELSE LEFT(", restore);
            Assert.Contains("[fExt]=CASE WHEN PATINDEX('%.%',PhysicalName)<=0 THEN NULL ELSE RIGHT(", restore);

            // DATA is added to the setup root alone, inside its IF block; DefaultData names the data folder itself.
            var paths = depot.DefaultPathsFromInctance();
            Assert.Single(Regex.Matches(paths, @"\+'\\DATA'"));
            Assert.InRange(paths.IndexOf(@"+'\DATA'"), paths.IndexOf("N'SQLDataRoot'"), paths.IndexOf(" END "));
        }

        [Theory]
        [InlineData(EServerVersion.Version2005, false, false, false, false)]
        [InlineData(EServerVersion.Version2008, true, false, true, false)]
        [InlineData(EServerVersion.Version2008R2, true, false, true, false)]
        [InlineData(EServerVersion.Version2012, true, true, true, true)]
        [InlineData(EServerVersion.Other, false, false, true, true)]
        public void ScriptsFollowTheServerVersion(EServerVersion version, bool filestream, bool hadr, bool tde, bool containment)
        {
            // Filestream columns start with 2008 and HADR with 2012; Other gets TDE and
            // containment but neither filestream nor HADR, and only 2005 lacks
            // CompressedBackupSize.
            var depot = new QueryDepot { ServerVersion = version };
            var properties = depot.ServerProperties();
            Assert.StartsWith(" SELECT 'BuildClrVersion' AS [Value]", properties);
            Assert.Equal(filestream, properties.Contains("FilestreamShareName"));
            Assert.Equal(hadr, properties.Contains("IsHadrEnabled"));

            var restore = depot.RestoreBase("a", "f.bak", "d", "l");
            Assert.Equal(tde, restore.Contains("[TDEThumbprint]"));
            Assert.Equal(version != EServerVersion.Version2005, restore.Contains("[CompressedBackupSize]"));
            Assert.Equal(containment, restore.Contains("[containment]"));
        }
    }
}
