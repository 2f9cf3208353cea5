/*
 * Process-wide facade over one Update object. Init must be called first to build the Update and
 * its version-file address. CheckUpdateAsync then runs a find and copies its results into the
 * properties here, and LoadUpdate starts the download of the found installer. Calling either
 * before Init fails because _update is still null.
 */
using System;
using System.Threading.Tasks;
using garmeVex;

namespace beldeVia.Model
{
    public sealed class UpdaterSingletone
    {
        private static readonly object SyncRoot = new Object();

        #region singletone
        /// <summary>
        /// Marked volatile so a thread reading the field outside the lock sees a fully constructed
        /// instance.
        /// </summary>
        private static volatile UpdaterSingletone _instance;
        public VersionInfoList InfoList;
        private UpdaterSingletone() { }
        /// <summary>
        /// Double-checked locking: the unlocked test avoids taking SyncRoot on every access, and
        /// the second test inside the lock stops two threads that both saw null from creating two
        /// instances.
        /// </summary>
        public static UpdaterSingletone Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                            _instance = new UpdaterSingletone();
                    }
                }

                return _instance;
            }
        }
        #endregion


        public string VersionIntoText { get; private set; }

        public string LoadedUpdateFullFileName { get; private set; }

        public AppVersionForUpdate AppVersionForUpdate { get; private set; }

        public AppVersionForUpdate AppVersionCurrent { get; private set; }

        /// <summary>
        /// Local time of the last completed check; unlike the other results, it can be set
        /// publicly.
        /// </summary>
        public DateTime LastDateCheckUpdate { get; set; }

        public string VersionInfoFullFileName { get; private set; }

        private string _appName;

        private string _appFullFileName;

        private Version _ver;

        private Update _update;


        #region PubLic Interface

        /// <summary>
        /// Replaces any earlier Update, so calling Init again discards previous results; the fourth
        /// version component passed to AppVersion is always 0.
        /// </summary>
        public void Init(string httpPath, string appName, string appFullFileName, int appVer1, int appVer2, int appVer3)
        {
            _appName = appName;
            _appFullFileName = appFullFileName;
            _ver = new Version(appVer1, appVer2, appVer3);
            _update = new Update(new AppInfo(_appName, _appFullFileName, new AppVersion(appVer1, appVer2, appVer3, 0)), httpPath);
            VersionInfoFullFileName = _update.VersionInfoHttpPathFull;
        }

        /// <summary>
        /// Reads the three parts of the model Version; a null ver throws.
        /// </summary>
        public void Init(string httpPath, string appName, string appFullFileName, Version ver)
        {
            Init(httpPath, appName, appFullFileName, ver.Ver1, ver.Ver2, ver.Ver3);
        }

        /// <summary>
        /// Runs a find with no delay and copies the raw text, the current entry and the chosen
        /// update from _update. The timestamp is stamped and returned even when the find ended in
        /// FindNo or FindError, since TryFindUpdateAsync catches its own errors.
        /// </summary>
        public async Task<DateTime> CheckUpdateAsync(bool allowBetaVersions)
        {
            await _update.TryFindUpdateAsync(allowBetaVersions, 0);
            VersionIntoText = _update.VersionIntoText;
            AppVersionCurrent = _update.VersionCurrent;
            AppVersionForUpdate = _update.VersionForUpdate;
            LastDateCheckUpdate = DateTime.Now;
            return LastDateCheckUpdate;
        }

        /// <summary>
        /// Records the target path, then starts the download and returns without waiting for it.
        /// The path is the one computed by the last CheckUpdateAsync, so a check must come first.
        /// </summary>
        public void LoadUpdate()
        {
            LoadedUpdateFullFileName = _update.UpdateFile;
            _update.TryDownloadAsync(0);
        }
        #endregion


        #region Jam
        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
        #endregion
    }
}
