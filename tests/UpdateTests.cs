/*
 * Drives Update and UpdaterSingletone against an UpdateServer that lists chosen versions. The
 * tests cover finding the newest allowed version, recognising an update file already on disk,
 * failing when no server answers, and downloading with a checksum check. App gives each test its
 * own empty folder and a current version. Downloaded waits for a background download to leave
 * DownloadWork.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using beldeVia.Model;
using garmeVex;
using Xunit;

namespace Tests
{
    public class UpdateTests
    {
        private static AppInfo App(int ver1, int ver2)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"))).FullName;
            // The current version is ver1.ver2.0.0, and the exe path sets FilePath, which
            // UpdateFile starts with.
            return new AppInfo(UpdateServer.AppName, Path.Combine(folder, UpdateServer.AppName + ".exe"), new AppVersion(ver1, ver2, 0, 0));
        }

        private static async Task<UpdateState> Downloaded(Update update)
        {
            // Waits at most 200 × 50 ms, about 10 seconds. It returns the state as found, which is
            // still DownloadWork if the download has not ended.
            for (int i = 0; i < 200 && update.State == UpdateState.DownloadWork; i++)
            {
                await Task.Delay(50);
            }
            return update.State;
        }

        /// <summary>
        /// Each case gives the current version, whether Beta may be used, the expected state and
        /// title, then the listed versions. With 2.0 current, 2.2 is passed over because it is
        /// listed No, and 2.1 beats 2.0.5. When the current version is listed No, the state is
        /// FindYesStrongly, even if the newer version is Undesirable. Beta counts only when it is
        /// allowed.
        /// </summary>
        [Theory]
        [InlineData(2, 1, false, UpdateState.FindNo, null, "2.0.0.0 Yes", "2.1.0.0 Yes")]
        [InlineData(2, 0, false, UpdateState.FindYes, "2.1", "2.0.0.0 Yes", "2.1.0.0 Yes", "2.0.5.0 Yes", "2.2.0.0 No")]
        [InlineData(2, 0, false, UpdateState.FindYesStrongly, "2.1", "2.0.0.0 No", "2.1.0.0 Yes")]
        [InlineData(2, 0, false, UpdateState.FindYesStrongly, "2.0.1", "2.0.0.0 No", "2.0.1.0 Undesirable")]
        [InlineData(2, 0, false, UpdateState.FindNo, null, "2.0.0.0 Yes", "2.1.0.0 Beta")]
        [InlineData(2, 0, true, UpdateState.FindYes, "2.1", "2.0.0.0 Yes", "2.1.0.0 Beta")]
        [InlineData(2, 0, false, UpdateState.FindYes, "2.0.0.1", "2.0.0.1 Yes")]
        public async Task TryFindUpdateAsyncPicksTheNewestAllowedVersion(int ver1, int ver2, bool allowBeta, UpdateState state, string title, params string[] listed)
        {
            using (var server = new UpdateServer())
            {
                server.List(listed);
                var app = App(ver1, ver2);
                // The URL is given here without its trailing slash and elsewhere with it; both
                // reach the same files.
                var update = new Update(app, server.Url.TrimEnd('/'));
                await update.TryFindUpdateAsync(allowBeta, 0);

                Assert.Equal(state, update.State);
                Assert.Equal(title, update.VersionForUpdate?.Version.Title);
                if (title != null)
                {
                    // UpdateFile is the app's FilePath followed directly by
                    // Restorer-<version>.zip.
                    Assert.Equal(app.FilePath + UpdateServer.AppName + "-" + update.VersionForUpdate.Version.Ver1 + "." + update.VersionForUpdate.Version.Ver2 + "." +
                        update.VersionForUpdate.Version.Ver3 + "." + update.VersionForUpdate.Version.Ver4 + ".zip", update.UpdateFile);
                }
            }
        }

        [Fact]
        public async Task TryFindUpdateAsyncKnowsAnUpdateAlreadyDownloadedAndAServerGone()
        {
            using (var server = new UpdateServer())
            {
                server.List("2.0.0.0 Yes", "2.1.0.0 Yes");
                var app = App(2, 0);
                // The file is already in place with the listed content, so the find ends as
                // DownloanYes without any download.
                File.WriteAllBytes(app.FilePath + "Restorer-2.1.0.0.zip", UpdateServer.Content("2.1.0.0"));
                var update = new Update(app, server.Url);
                await update.TryFindUpdateAsync(false, 0);
                Assert.Equal(UpdateState.DownloanYes, update.State);

                File.WriteAllText(app.FilePath + "Restorer-2.1.0.0.zip", "something else");
                // Once the file's content has changed, its checksum no longer matches, so the same
                // find reports FindYes.
                await update.TryFindUpdateAsync(false, 0);
                Assert.Equal(UpdateState.FindYes, update.State);
            }

            // Nothing listens on the port FreePort returns, so the find fails, sets FindError and
            // keeps the exception.
            var gone = new Update(App(2, 0), "http://127.0.0.1:" + UpdateServer.FreePort());
            await gone.TryFindUpdateAsync(false, 0);
            Assert.Equal(UpdateState.FindError, gone.State);
            Assert.NotNull(gone.LastErrorOnFind);
        }

        [Fact]
        public async Task TryDownloadAsyncChecksTheDownloadedFile()
        {
            using (var server = new UpdateServer())
            {
                server.List("2.0.0.0 Yes", "2.1.0.0 Yes");
                var update = new Update(App(2, 0), server.Url);
                await update.TryFindUpdateAsync(false, 0);
                await update.TryDownloadAsync(0);
                Assert.Equal(UpdateState.DownloanYes, await Downloaded(update));
                Assert.Equal(UpdateServer.Content("2.1.0.0"), File.ReadAllBytes(update.UpdateFile));

                // The version is relisted with a wrong checksum, so the downloaded bytes fail the
                // check and the error is an InvalidDataException.
                server.List("2.0.0.0 Yes", "2.1.0.0 Yes bad");
                await update.TryFindUpdateAsync(false, 0);
                await update.TryDownloadAsync(0);
                Assert.Equal(UpdateState.DownloadError, await Downloaded(update));
                Assert.IsType<InvalidDataException>(update.LastErrorOnDownload);

                // Once the zip is removed the server answers 404, and the error is of another
                // type.
                server.Files.Remove("Restorer-2.1.0.0.zip");
                await update.TryDownloadAsync(0);
                Assert.Equal(UpdateState.DownloadError, await Downloaded(update));
                Assert.IsNotType<InvalidDataException>(update.LastErrorOnDownload);
            }
        }

        [Fact]
        public async Task UpdaterSingletoneChecksAndLoadsThroughUpdate()
        {
            using (var server = new UpdateServer())
            {
                server.List("1.0.0.0 Yes", "1.2.0.0 Yes");
                var app = App(1, 0);
                // Instance is shared across tests, so Init sets everything this test reads.
                var updater = UpdaterSingletone.Instance;
                updater.Init(server.Url, UpdateServer.AppName, app.FullFileName, new beldeVia.Model.Version(1, 0, 0));
                // The address of the version file is the URL followed by the app name and
                // .version.
                Assert.Equal(server.Url + "Restorer.version", updater.VersionInfoFullFileName);

                var before = DateTime.Now;
                var checkedAt = await updater.CheckUpdateAsync(false);
                // CheckUpdateAsync returns the time of the check, which is also kept in
                // LastDateCheckUpdate.
                Assert.Equal(updater.LastDateCheckUpdate, checkedAt);
                Assert.True(checkedAt >= before);
                Assert.Equal("1.2", updater.AppVersionForUpdate.Version.Title);
                // AppVersionCurrent is the listed entry for the current version 1.0, with its
                // allowuse value Yes.
                Assert.Equal(VersionInfoAllowUse.Yes, updater.AppVersionCurrent.AllowUse);
                Assert.Contains("<app name=\"Restorer\">", updater.VersionIntoText);

                updater.LoadUpdate();
                Assert.Equal(app.FilePath + "Restorer-1.2.0.0.zip", updater.LoadedUpdateFullFileName);
                // Waits up to about 10 seconds for the file to appear with some content, then
                // another 200 ms before reading the whole file.
                for (int i = 0; i < 200 && !(File.Exists(updater.LoadedUpdateFullFileName) && new FileInfo(updater.LoadedUpdateFullFileName).Length > 0); i++)
                {
                    await Task.Delay(50);
                }
                await Task.Delay(200);
                Assert.Equal(UpdateServer.Content("1.2.0.0"), File.ReadAllBytes(updater.LoadedUpdateFullFileName));
            }
        }
    }
}
