/*
 * Exercises RestoreBases against an in-process TdsServer. Prepare queues backup files and sets the
 * target data and log folders on each item. RestoreAsync then restores the items one by one
 * through a QueryDepot built for that server and returns how many succeeded. BasesOf reads the
 * databases back so their file locations can be checked. The tests cover adding versus
 * overwriting, failed items that do not stop the run, progress reporting, cancellation and
 * skipping in mid-run, and use RestoreSeconds to time when they act during a restore.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using caldeTix.Model;
using quaveriaSql;
using SqlServerStandIn;
using welvoVex;
using Xunit;

namespace Tests
{
    public class RestoreTests
    {
        /// <summary>
        /// Shop.bak is read from the test assembly's folder; restoring it creates a database named
        /// Shop, as the asserts on its files show.
        /// </summary>
        private static readonly string ShopBackup = Path.Combine(AppContext.BaseDirectory, "Shop.bak");

        /// <summary>
        /// Each call makes a new temp folder with a GUID in its name, so backups written by
        /// different tests never collide.
        /// </summary>
        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>RestoreBases as RestoreViewModel joins it: one depot, the chosen folders on every item.</summary>
        private static (RestoreBases Bases, QueryDepot Depot) Prepare(TdsServer server, params string[] files)
        {
            var depot = new QueryDepot();
            // Init reads the server's version and edition into the depot, as ServerTests checks,
            // before any restore statement is built.
            depot.Init(server.ConnectionString);
            var restoreBases = new RestoreBases();
            foreach (var file in files)
            {
                restoreBases.Add(file);
            }
            foreach (var item in restoreBases.List)
            {
                item.PathMdf = "/restore/data";
                // The log folder mixes '/' and '\'. The asserts expect file names under
                // /restore/log/, so the restore normalizes the separator.
                item.PathLdf = @"/restore\log";
            }
            return (restoreBases, depot);
        }

        private static Bases BasesOf(TdsServer server)
        {
            var bases = new Bases();
            bases.Init(server.ConnectionString, null);
            return bases;
        }

        [Fact]
        public async Task RestoreAsyncAddsAndOverwritesIntoTheChosenFolders()
        {
            using (var server = StandIn.Start(c => c.RestoreSeconds = 0.3))
            {
                var folder = NewFolder();
                // Backs up the existing Sales database into the new folder as Sales.bak; the copy
                // made next gives a second backup of the same database.
                new Query(server.ConnectionString, 15).Exec(new QueryDepot().BackupBase("Sales", folder));
                File.Copy(Path.Combine(folder, "Sales.bak"), Path.Combine(folder, "SalesCopy.bak"));
                // The copy is queued first. SalesCopy does not exist yet, so it is added; Sales
                // does exist, so it is overwritten, as the mode assert confirms.
                var (restoreBases, depot) = Prepare(server, Path.Combine(folder, "SalesCopy.bak"), Path.Combine(folder, "Sales.bak"));

                // RestoreAsync returns the number of items that were restored successfully.
                Assert.Equal(2, await restoreBases.RestoreAsync(CancellationToken.None, server.ConnectionString, depot));
                Assert.Equal(new[] { EBaseRestore.Success, EBaseRestore.Success }, restoreBases.List.Select(i => i.Status));
                Assert.Equal(new[] { EBaseRestoreMode.Add, EBaseRestoreMode.Overwrite }, restoreBases.List.Select(i => i.BaseRestoreMode));
                Assert.Equal((2, 0, 0), (restoreBases.CountBasesRestoreSuccess, restoreBases.CountBasesRestoreError, restoreBases.CountBasesRestoreSkip));

                var bases = BasesOf(server);
                // The added copy gets a 1 appended to each physical file name, so its files differ
                // from the Sales files restored into the same folders afterwards.
                Assert.Equal(new[] { "/restore/data/Sales1.mdf", "/restore/log/Sales_log1.ldf" },
                    bases.BaseList.Single(b => b.Name == "SalesCopy").BaseFileList.Select(f => f.FullFileName));
                Assert.Equal(new[] { "/restore/data/Sales.mdf", "/restore/log/Sales_log.ldf" },
                    bases.BaseList.Single(b => b.Name == "Sales").BaseFileList.Select(f => f.FullFileName));
                // Overwriting keeps Sales at id 5.
                Assert.Equal(5, bases.BaseList.Single(b => b.Name == "Sales").Id);
            }
        }

        [Fact]
        public async Task AFailedBackupEndsInErrorAndTheRunGoesOn()
        {
            using (var server = StandIn.Start(c => c.RestoreSeconds = 0.3))
            {
                var folder = NewFolder();
                File.WriteAllText(Path.Combine(folder, "Broken.bak"), "not a backup");
                // Three items in order: a missing file, a text file that is not a backup, and a
                // good backup. The first two fail, and the third still runs.
                var (restoreBases, depot) = Prepare(server, Path.Combine(folder, "Missing.bak"), Path.Combine(folder, "Broken.bak"), ShopBackup);

                Assert.Equal(1, await restoreBases.RestoreAsync(CancellationToken.None, server.ConnectionString, depot));
                Assert.Equal(new[] { EBaseRestore.Error, EBaseRestore.Error, EBaseRestore.Success }, restoreBases.List.Select(i => i.Status));
                // The missing file yields a SqlException carrying two errors, 3201 then 3013,
                // which the item keeps as RestoreException.
                Assert.Equal(new[] { 3201, 3013 }, ((SqlException)restoreBases.List[0].RestoreException).Errors.Cast<SqlError>().Select(e => e.Number));
                // The file that is not a backup fails with the top-level number 3241.
                Assert.Equal(3241, ((SqlException)restoreBases.List[1].RestoreException).Number);
                Assert.Equal((1, 2), (restoreBases.CountBasesRestoreSuccess, restoreBases.CountBasesRestoreError));
                Assert.Equal(new[] { "/restore/data/Shop.mdf", "/restore/log/Shop_log.ldf" },
                    BasesOf(server).BaseList.Single(b => b.Name == "Shop").BaseFileList.Select(f => f.FullFileName));
            }
        }

        [Fact]
        public async Task ProgressReachesTheItemWhileARestoreRuns()
        {
            using (var server = StandIn.Start(c => c.RestoreSeconds = 3))
            {
                var (restoreBases, depot) = Prepare(server, ShopBackup);
                var rates = new List<int>();
                // Records every StatusRate change on the item. The run must report at least one
                // rate strictly between 0 and 100 and end at 100.
                restoreBases.List[0].PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "StatusRate") rates.Add(((RestoreBase)sender).StatusRate);
                };

                Assert.Equal(1, await restoreBases.RestoreAsync(CancellationToken.None, server.ConnectionString, depot));
                Assert.Contains(rates, rate => rate > 0 && rate < 100);
                Assert.Equal(100, rates.Last());

                // Once the restore runs, the server takes no new connection, so the progress query
                // fails; the item still ends as its restore does.
                var run = restoreBases.RestoreAsync(CancellationToken.None, server.ConnectionString + ";Pooling=False;Connect Timeout=1", depot);
                // The run just started uses Pooling=False and a one-second connect timeout, so
                // each of its progress polls opens a fresh connection that fails quickly.
                using (var query = new Query(server.ConnectionString, 15))
                {
                    // Polls on this separate Query until the progress query returns a row, which
                    // means the restore statement is running on the server.
                    while (query.GetDataSet(depot.RestoreBaseProgressPersent()).Tables[0].Rows.Count == 0)
                    {
                        await Task.Delay(20);
                    }
                }
                // The server is disposed while that restore is still in progress, and the run
                // still counts the item as a success.
                server.Dispose();
                Assert.Equal(1, await run);
                Assert.Equal((EBaseRestore.Success, 1, 0), (restoreBases.List[0].Status, restoreBases.CountBasesRestoreSuccess, restoreBases.CountBasesRestoreError));
            }
        }

        [Fact]
        public async Task CancellingStopsTheRestoreAndSkipsTheRest()
        {
            using (var server = StandIn.Start(c => c.RestoreSeconds = 10))
            {
                var (restoreBases, depot) = Prepare(server, ShopBackup, Path.Combine(NewFolder(), "Other.bak"));
                // Cancels after 2 seconds, inside the 10-second restore. Depending on timing, the
                // first item ends either as Cancel or as Skip.
                var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));

                Assert.Equal(0, await restoreBases.RestoreAsync(cancel.Token, server.ConnectionString, depot));
                Assert.Contains(restoreBases.List[0].Status, new[] { EBaseRestore.Cancel, EBaseRestore.Skip });
                Assert.Equal(EBaseRestore.Skip, restoreBases.List[1].Status);
                // The cancelled restore leaves no Shop database in the catalog.
                Assert.Null(server.Catalog.Find("Shop"));

                // Cancelled after the existence check, before the restore statement is sent.
                var beforeRestore = new CancellationTokenSource();
                restoreBases.List[0].PropertyChanged += (sender, e) =>
                {
                    // Cancels as soon as the existence check sets the mode to Add or Overwrite; a
                    // change to Unknown does not trigger it.
                    if (e.PropertyName == "BaseRestoreMode" && ((RestoreBase)sender).BaseRestoreMode != EBaseRestoreMode.Unknown) beforeRestore.Cancel();
                };
                Assert.Equal(0, await restoreBases.RestoreAsync(beforeRestore.Token, server.ConnectionString, depot));
                // Cancelling at that point skips the item without restoring it, and the item after
                // it is skipped as well.
                Assert.Equal(new[] { EBaseRestore.Skip, EBaseRestore.Skip }, restoreBases.List.Select(i => i.Status));
                Assert.Equal((0, 2), (restoreBases.CountBasesRestoreSuccess, restoreBases.CountBasesRestoreSkip));
            }
        }

        [Fact]
        public async Task RestoreSkipDuringARunPassesOverTheWaitingItems()
        {
            using (var server = StandIn.Start(c => c.RestoreSeconds = 1))
            {
                var folder = NewFolder();
                var (restoreBases, depot) = Prepare(server, ShopBackup, Path.Combine(folder, "B.bak"), Path.Combine(folder, "C.bak"));
                // Not awaited here, so RestoreSkip can be called while the first item is
                // restoring.
                var run = restoreBases.RestoreAsync(CancellationToken.None, server.ConnectionString, depot);
                while (restoreBases.List[0].Status != EBaseRestore.Restore)
                {
                    await Task.Delay(10);
                }

                // RestoreSkip marks the two waiting items Skip and returns their count. The item
                // already restoring is left to finish as a success.
                Assert.Equal(2, restoreBases.RestoreSkip());
                Assert.Equal(1, await run);
                Assert.Equal(new[] { EBaseRestore.Success, EBaseRestore.Skip, EBaseRestore.Skip }, restoreBases.List.Select(i => i.Status));
                Assert.Equal((1, 2, 0), (restoreBases.CountBasesRestoreSuccess, restoreBases.CountBasesRestoreSkip, restoreBases.CountBasesRestoreError));
            }
        }

        [Fact]
        public void BackupDropAndRestoreBringTheDatabaseBack()
        {
            using (var server = StandIn.Start(c => c.RestoreSeconds = 0.1))
            using (var query = new Query(server.ConnectionString, 15))
            {
                var depot = new QueryDepot();
                depot.Init(server.ConnectionString);
                var folder = NewFolder();
                // BackupBase accepts a bracketed name and still writes Sales.bak into the folder,
                // which the restore below reads.
                query.Exec(depot.BackupBase("[Sales]", folder));
                query.Exec(depot.DropDatabase("Sales"));
                Assert.Equal("0", query.GetScalar(depot.BaseExistsInInstance("Sales")));
                // Dropping a database that no longer exists completes without an exception.
                query.Exec(depot.DropDatabase("Sales"));

                // RestoreBase puts the data file in /data and the log file in /log. The restored
                // database also has its 3 indexes back.
                query.Exec(depot.RestoreBase("Sales", Path.Combine(folder, "Sales.bak"), "/data", "/log"));
                var sales = BasesOf(server).BaseList.Single(b => b.Name == "Sales");
                Assert.Equal(new[] { "/data/Sales.mdf", "/log/Sales_log.ldf" }, sales.BaseFileList.Select(f => f.FullFileName));
                sales.IndexListLoad();
                Assert.Equal(3, sales.IndexList.Count);
            }
        }
    }
}
