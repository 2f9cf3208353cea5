/*
 * Checks how QueryDepot, Instance, Bases, Base and RestorePaths read a TdsServer whose catalog a
 * test can change, either before the server starts or while it runs. The areas covered are version
 * and edition detection, instance folders and properties, the database list with file types, index
 * statistics, statement errors passed through Query, and the folder choices offered for a restore.
 * AddReportServer adds a sixth database with a very long data path and no log file; the tests use
 * it where a Report base or a shortened description is needed.
 */
using System.Data.SqlClient;
using System.Linq;
using caldeTix.Model;
using quaveriaSql;
using SqlServerStandIn;
using welvoVex;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        /// <summary>
        /// The major and minor parts of ProductVersion pick the version: 9, 10.0, 10.50 and 11 each
        /// map to a version, and 12 gives Other. EngineEdition 1 to 5 maps to an edition, and 8
        /// gives Other.
        /// </summary>
        [Theory]
        [InlineData("9.00.5000.00", "1", EServerVersion.Version2005, EEngineEdition.Personal)]
        [InlineData("10.0.5500.0", "2", EServerVersion.Version2008, EEngineEdition.Standard)]
        [InlineData("10.50.1600.1", "3", EServerVersion.Version2008R2, EEngineEdition.Enterprise)]
        [InlineData("11.0.7001.0", "4", EServerVersion.Version2012, EEngineEdition.Express)]
        [InlineData("12.0.2000.8", "5", EServerVersion.Other, EEngineEdition.Azure)]
        [InlineData("11.0.7001.0", "8", EServerVersion.Version2012, EEngineEdition.Other)]
        public void QueryDepotInitDetectsVersionAndEdition(string productVersion, string edition, EServerVersion version, EEngineEdition engineEdition)
        {
            // Both properties are set on the catalog before the server starts, so Init reads them
            // on its first query.
            using (var server = StandIn.Start(c => { c.Properties["ProductVersion"] = productVersion; c.Properties["EngineEdition"] = edition; }))
            {
                var depot = new QueryDepot();
                depot.Init(server.ConnectionString);
                Assert.Equal(version, depot.ServerVersion);
                Assert.Equal(engineEdition, depot.EngineEdition);
            }
        }

        [Fact]
        public void InstanceInitReadsFoldersAndServerProperties()
        {
            using (var server = StandIn.Start())
            {
                var instance = new Instance();
                instance.Init(server.ConnectionString, null);
                // InstanceName is the host and the port from the connection string, joined by a
                // comma.
                Assert.Equal("127.0.0.1," + server.Port, instance.InstanceName);
                // Folder values come back exactly as the server gives them, mixed separators
                // included.
                Assert.Equal(@"/var/opt/mssql\DATA", instance.PathData);
                Assert.Equal(@"/var/opt/mssql\DATA", instance.PathLog);
                Assert.Equal("/var/opt/mssql/backup", instance.PathBackup);
                Assert.Equal("11.0.7001.0", instance.ServerProperties["ProductVersion"]);
                Assert.Equal("0", instance.ServerProperties["IsHadrEnabled"]);
                // A property the server returns empty is stored as an empty string, not left out.
                Assert.Equal(string.Empty, instance.ServerProperties["ResourceVersion"]);
                Assert.Equal(instance.PathBackup, instance.ValueList["PathBackup"]);

                server.Catalog.Registry["DefaultData"] = "/data";
                server.Catalog.Registry["DefaultLog"] = "/log";
                server.Catalog.Properties["ProductVersion"] = "10.0.5500.0";
                // Init is called again on the same Instance, and it rereads the changed registry
                // folders and the changed properties.
                instance.Init(server.ConnectionString, null);
                Assert.Equal(("/data", "/log"), (instance.PathData, instance.PathLog));
                Assert.Equal("10.0.5500.0", instance.ServerProperties["ProductVersion"]);
                // Once the version is changed to 10.0, the IsHadrEnabled key is no longer present.
                Assert.False(instance.ServerProperties.ContainsKey("IsHadrEnabled"));
            }
        }

        [Fact]
        public void BasesInitListsDatabasesWithTheirFilesAndTypes()
        {
            using (var server = StandIn.Start(AddReportServer))
            {
                var bases = new Bases();
                bases.Init(server.ConnectionString, null);
                // Databases come in the server's order. The first four are typed System, Sales is
                // typed User and the added sixth is typed Report.
                Assert.Equal(new[] { "master", "tempdb", "model", "msdb", "Sales", "ReportServer$SQL1" }, bases.BaseList.Select(b => b.Name));
                Assert.Equal(new[] { Base.ETypeBase.System, Base.ETypeBase.System, Base.ETypeBase.System, Base.ETypeBase.System, Base.ETypeBase.User, Base.ETypeBase.Report },
                    bases.BaseList.Select(b => b.Type));
                var sales = bases.BaseList.Single(b => b.Name == "Sales");
                Assert.Equal((1, 1), (sales.CountFilesData, sales.CountFilesLog));
                Assert.Equal("/srv/sql/log/Sales_log.ldf", sales.BaseFileList.Single(f => f.FileType == EBaseFileType.Log).FullFileName);
                Assert.Equal("127.0.0.1," + server.Port, bases.ValueList["InstanceName"]);

                // A second Init replaces the list instead of appending to it, so the count stays
                // at 6.
                bases.Init(server.ConnectionString, null);
                Assert.Equal(6, bases.BaseList.Count);
            }
        }

        [Fact]
        public void IndexListLoadReadsTheIndexStatisticsAndFailsForAGoneDatabase()
        {
            using (var server = StandIn.Start())
            {
                var bases = new Bases();
                bases.Init(server.ConnectionString, null);
                var sales = bases.BaseList.Single(b => b.Name == "Sales");
                sales.IndexListLoad();
                Assert.True(sales.IndexListLoaded);
                Assert.Equal(new[] { "PK_Orders", "IX_Orders_Customer", "PK_Customers" }, sales.IndexList.Select(i => i.IndexName));
                var orders = sales.IndexList[1];
                // Index 1 is IX_Orders_Customer. Its schema, table, index id, type text, size in
                // KB and fragmentation all come from the index statistics query.
                Assert.Equal(("dbo", "Orders", 2, "NONCLUSTERED INDEX", 320, 62), (orders.TableSchema, orders.TableName, orders.IndexId, orders.IndexType, orders.SizeKb, orders.Fragmentation));

                // Removing Sales from the catalog makes the next load fail on the server side.
                server.Catalog.Databases.RemoveAll(d => d.Name == "Sales");
                var error = Assert.Throws<SqlException>(() => sales.IndexListLoad());
                // The SqlException reaches the caller with number 911 at class 16, and IndexList
                // ends empty instead of keeping the earlier three rows.
                Assert.Equal((911, (byte)16), (error.Number, error.Class));
                Assert.Empty(sales.IndexList);
            }
        }

        [Fact]
        public void QueryPassesARefusedStatementOnAndRunsTheNext()
        {
            using (var server = StandIn.Start())
            using (var query = new Query(server.ConnectionString, 15))
            {
                // The depot is used here without Init, and these statements still work.
                var depot = new QueryDepot();
                var error = Assert.Throws<SqlException>(() => query.GetDataSet(depot.IndexStatistic("Gone")));
                Assert.Contains("'Gone' does not exist", error.Message);
                // The same Query keeps working after the error. The existence check also ignores
                // brackets and letter case, so "[sales]" finds Sales.
                Assert.Equal("1", query.GetScalar(depot.BaseExistsInInstance("[sales]")));
                Assert.Equal("0", query.GetScalar(depot.BaseExistsInInstance("Gone")));
            }
        }

        [Fact]
        public void RestorePathsOfferTheDefaultFoldersThenTheFilesFolders()
        {
            using (var server = StandIn.Start(AddReportServer))
            {
                var depot = new QueryDepot();
                depot.Init(server.ConnectionString);
                var instance = new Instance();
                var bases = new Bases();
                instance.Init(server.ConnectionString, depot);
                bases.Init(server.ConnectionString, depot);
                var paths = new RestorePaths();
                // Init takes the bases and the instance that are already loaded and builds the
                // data and log folder choices from them.
                paths.Init(bases, instance);

                // Paths are upper-cased and end with a backslash. The default folder comes first,
                // then one entry per folder with the number of bases that use it.
                Assert.Equal(new[]
                {
                    @"<DEFAULT PATH>: /VAR/OPT/MSSQL\DATA\",
                    @"4 system base(s): /VAR/OPT/MSSQL/DATA\",
                    @"1 user base(s): /SRV/SQL/DATA\",
                }, paths.PathDatas.Take(3).Select(p => p.Description));
                Assert.True(paths.PathDatas[0].IsDefault);
                Assert.Equal(new[] { "SALES" }, paths.PathDatas[2].UserBases);

                var report = paths.PathDatas[3];
                Assert.Equal(new[] { "REPORTSERVER$SQL1" }, report.OtherBases);
                // The report folder is too long to show in full, so the description is cut to 100
                // characters: the 16-character label, the first 38 characters of the path, "  ...
                // " (7 characters) and the last 39.
                Assert.Equal(100, report.Description.Length);
                Assert.Equal("1 user base(s): " + report.Path.Substring(0, 38) + "  ...  " + report.Path.Substring(report.Path.Length - 39), report.Description);

                // The log list has the default log folder, the system folder and the Sales log
                // folder. The report database has no log file, so it adds no log entry.
                Assert.Equal(new[] { @"/VAR/OPT/MSSQL\DATA\", @"/VAR/OPT/MSSQL/DATA\", @"/SRV/SQL/LOG\" }, paths.PathLogs.Select(p => p.Path));
                Assert.Equal(@"1 user base(s): /SRV/SQL/LOG\", paths.PathLogs[2].Description);
            }
        }

        private static void AddReportServer(Catalog catalog)
        {
            // Has one ROWS file under a folder name of 120 characters, no log file, and id 6,
            // after the five databases in the loaded catalog.
            catalog.Databases.Add(new Database
            {
                Id = 6,
                Name = "ReportServer$SQL1",
                Files = { new DatabaseFile { LogicalName = "ReportServer", FileId = 1, Type = "ROWS", PhysicalName = "/srv/" + new string('r', 120) + "/ReportServer.mdf" } },
            });
        }
    }
}
