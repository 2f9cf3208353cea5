/*
 * Checks a remote version list for a newer build of one application and downloads its installer,
 * reporting each step through the observable State property. TryFindUpdateAsync fetches the
 * version text, then runs BuildVersionList, FindVersionCurrent and FindVersionForUpdate in that
 * order, each reading what the previous one stored in VersionList, VersionCurrent and
 * VersionForUpdate. From those results it sets UpdateFile and moves State to FindNo, FindYes,
 * FindYesStrongly, DownloanYes or FindError. TryDownloadAsync needs a successful find first,
 * because it uses VersionForUpdate and UpdateFile. Its WebClient completion callback verifies the
 * checksum and sets the final download state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using garmeVex;
using garmeVex.ViewModel.Jam;
using welvoVex;

namespace beldeVia.Model
{
    public class Update : BaseModel
    {
        /// <summary>
        /// Backing field for State; it is written only through the property setter, so every write
        /// raises a notification.
        /// </summary>
        private UpdateState _state;

        public UpdateState State
        {
            get { return _state; }
            // The setter does no comparison, so the notification is raised on each assignment,
            // including when the same value is set again.
            private set { _state = value; RaisePropertyChanged("State"); }
        }

        /// <summary>
        /// Set to the exception caught by the last find attempt and cleared to null when a new find
        /// starts.
        /// </summary>
        public Exception LastErrorOnFind { get; private set; }

        /// <summary>
        /// Holds the transport error, the checksum-mismatch exception or any other failure of the
        /// last download; cleared when a download starts.
        /// </summary>
        public Exception LastErrorOnDownload { get; private set; }

        public AppInfo AppInfo { get; private set; }

        /// <summary>
        /// Full address of the version file: the constructor's base path, plus "/" if it is
        /// missing, then the application name and ".version".
        /// </summary>
        public string VersionInfoHttpPathFull { get; private set; }

        /// <summary>
        /// Best entry chosen by FindVersionForUpdate, or null when nothing qualifies; its
        /// FullFileName is the download source and its FileCheckSum the expected checksum.
        /// </summary>
        public AppVersionForUpdate VersionForUpdate { get; private set; }

        public string DownloadedFile { get; private set;}
        
        /// <summary>
        /// Local path where the installer is stored: AppInfo.FilePath followed by the last segment
        /// of VersionForUpdate.FullFileName.
        /// </summary>
        public string UpdateFile { get; private set; }

        /// <summary>
        /// The version-list entry that matches the running version, or an entry built from
        /// AppInfo.Version when the list has none; its AllowUse decides whether an update is
        /// reported as strong.
        /// </summary>
        public AppVersionForUpdate VersionCurrent { get; private set; }
        
        /// <summary>
        /// Raw text downloaded from VersionInfoHttpPathFull, kept so callers can read it after the
        /// find step.
        /// </summary>
        public string VersionIntoText { get; private set;}

        /// <summary>
        /// Entries for this application that decoded successfully; cleared and refilled on each
        /// find.
        /// </summary>
        public List<AppVersionForUpdate> VersionList { get; private set; }

        public Update(AppInfo appInfo, string versionInfoHttpPath)
        {
            State = UpdateState.NotStarted;
            AppInfo = appInfo;
            VersionInfoHttpPathFull = versionInfoHttpPath;
            // Substring(Length - 1) reads the last character, so an empty path throws here; for
            // example "a/b" becomes "a/b/", and for an application named Foo the result is
            // "a/b/Foo.version".
            if (VersionInfoHttpPathFull.Substring(VersionInfoHttpPathFull.Length - 1) != "/")
            {
                VersionInfoHttpPathFull += "/";
            }
            VersionInfoHttpPathFull += AppInfo.AppName + ".version";
            VersionList = new List<AppVersionForUpdate>();
        }

        /// <summary>
        /// Runs the whole find step. A positive delay postpones the request by that many
        /// milliseconds, and allowBetaVersions lets Beta entries compete with Yes ones. Any
        /// exception, including network or XML errors, ends in FindError, with the exception kept
        /// in LastErrorOnFind.
        /// </summary>
        public async Task TryFindUpdateAsync(bool allowBetaVersions, int delay)
        {
            try
            {
                // Results of a previous run are cleared first, because FindVersionCurrent and
                // FindVersionForUpdate assign only when they find something and test the old
                // value, so stale entries would otherwise leak into this run.
                State = UpdateState.FindWork;
                LastErrorOnFind = null;
                VersionForUpdate = null;
                VersionCurrent = null;
                UpdateFile = string.Empty;
                VersionList.Clear();

                if (delay > 0)
                {
                    await Task.Delay(delay);
                }

                // An empty or null response is treated as "no update" rather than as an error.
                VersionIntoText = await Jam.GetTextFileFromHttpAsync(VersionInfoHttpPathFull);
                if (!string.IsNullOrEmpty(VersionIntoText))
                {
                    // The three steps must run in this order: the list feeds the current-version
                    // lookup, and the chosen update is measured against VersionCurrent.
                    BuildVersionList();
                    FindVersionCurrent();
                    FindVersionForUpdate(allowBetaVersions);
                    // VersionCurrent is also null when AppInfo or its Version is null, and that
                    // case ends here too.
                    if (VersionForUpdate == null |  VersionCurrent == null)
                    {
                        State = UpdateState.FindNo;
                        return;
                    }

                    // Reversing, cutting at the first "/" and reversing back yields the text after
                    // the last "/"; for a FullFileName ending in "pkg/Foo_2.exe" this gives
                    // "Foo_2.exe". With no "/" at all, IndexOf returns -1, Substring throws, and
                    // the run ends in FindError.
                    string spath = Reverse(VersionForUpdate.FullFileName);
                    spath = spath.Substring(0, spath.IndexOf("/", StringComparison.OrdinalIgnoreCase));
                    spath = Reverse(spath);
                    // FilePath is used as it stands, with no separator added between it and the
                    // file name.
                    UpdateFile = AppInfo.FilePath + spath;

                    // An installer already on disk with the expected checksum skips the download
                    // entirely.
                    if (File.Exists(UpdateFile))
                    {
                        //тут проверка файла на соответствии контрольной сумме 
                        //(а вдруг кто-то заменил установщик на вирус)
                        if (Jam.FileCheckSum(UpdateFile) == VersionForUpdate.FileCheckSum)
                        {
                            //если соответствует контрольной сумме, надо сразу перевести в состоние Загружен.
                            State = UpdateState.DownloanYes;
                            return;
                        }
                    }

                    // When the list marks the running version No, the result is reported as
                    // strong; the same No value also lets Undesirable candidates through in
                    // FindVersionForUpdate.
                    if (VersionCurrent.AllowUse == VersionInfoAllowUse.No)
                    {
                        State = UpdateState.FindYesStrongly;
                    }
                    else
                    {
                        State = UpdateState.FindYes;
                    }
                }
                else
                {
                    State = UpdateState.FindNo;
                }
            }
            catch (Exception e)
            {
                State = UpdateState.FindError;
                LastErrorOnFind = e;
            }
        }

        /// <summary>
        /// Starts downloading VersionForUpdate to UpdateFile, and does nothing, leaving State
        /// unchanged, when no update was found. The method returns once the transfer has started,
        /// and the outcome arrives later through DownloadCompleted. The catch only sees errors
        /// raised while starting the transfer.
        /// </summary>
        public async Task TryDownloadAsync(int delay)
        {
            try
            {
                if (VersionForUpdate != null)
                {
                    State = UpdateState.DownloadWork;
                    LastErrorOnDownload = null;

                    if (delay > 0)
                    {
                        await Task.Delay(delay);
                    }

                    // An existing file is removed first, so the checksum check in
                    // DownloadCompleted reads only the new download.
                    if (File.Exists(UpdateFile)) File.Delete(UpdateFile);

                    using (var client = new WebClient())
                    {
                        // Handlers are attached before the transfer starts, so the completion
                        // event cannot be missed.
                        client.DownloadFileCompleted += DownloadCompleted;
                        client.DownloadProgressChanged += DownloadProgressChanged;
                        // FullFileName must be an absolute URI; otherwise the Uri constructor
                        // throws and the catch records DownloadError.
                        client.DownloadFileAsync(new Uri(VersionForUpdate.FullFileName), UpdateFile);
                    }
                }
            }
            catch (Exception e)
            {
                State = UpdateState.DownloadError;
                LastErrorOnDownload = e;
                return;
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs when WebClient finishes. A transfer error goes straight to DownloadError. A
        /// finished file is accepted only if Jam.FileCheckSum of it equals the FileCheckSum from
        /// the version list; otherwise an InvalidDataException naming the file is recorded.
        /// Exceptions from the checksum call are caught too, so they end in DownloadError instead
        /// of escaping the callback.
        /// </summary>
        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                try
                {
                    if (Jam.FileCheckSum(UpdateFile) == VersionForUpdate.FileCheckSum)
                    {
                        State = UpdateState.DownloanYes;
                        return;
                    }
                    LastErrorOnDownload = new InvalidDataException("Checksum of the downloaded file does not match: " + UpdateFile);
                }
                catch (Exception ex)
                {
                    LastErrorOnDownload = ex;
                }
                // Reached on a mismatch or a checksum exception, after LastErrorOnDownload has
                // been set.
                State = UpdateState.DownloadError;
            }
            else
            {
                LastErrorOnDownload = e.Error;
                State = UpdateState.DownloadError;
            }
        }

        #region build VersionInfoList

        /// <summary>
        /// Parses VersionIntoText into VersionList. Entries are appended without clearing, which is
        /// why TryFindUpdateAsync clears the list beforehand.
        /// </summary>
        private void BuildVersionList()
        {
            var xdoc = new XmlDocument();
            // With no resolver, references to external DTDs or entities in the downloaded text are
            // not fetched.
            xdoc.XmlResolver = null;
            xdoc.LoadXml(VersionIntoText);
            // Relative to the document node, this path matches only the root element, and only if
            // it is named "app", so the file holds one application block at its root.
            XmlNodeList appelList = xdoc.SelectNodes("app");
            if (appelList == null)
            {
                //по идее такого быть не должно, тут не обработка ошибок, а проверка на null
                return;
            }

            foreach (XmlNode xmlAppItem in appelList)
            {
                string appname = string.Empty;
                if (xmlAppItem.Attributes != null && xmlAppItem.Attributes["name"] != null)
                {
                    appname = xmlAppItem.Attributes["name"].Value;
                }

                // A missing name attribute yields the empty string, which matches only an empty
                // AppName.
                if (AppInfo.AppName != appname)
                {
                    continue;
                }

                // Each version element carries ver1 to ver4 and date as attributes, and
                // fullfilename, filechecksum, allowuse and note as child elements; anything absent
                // stays empty and is judged by AppVersionForUpdate.
                XmlNodeList verList = xmlAppItem.SelectNodes("version");
                if (verList != null)
                {
                    foreach (XmlNode xmlVersionItem in verList)
                    {
                        if (xmlVersionItem.Attributes == null)
                        {
                            continue;
                        }

                        string ver1 = string.Empty,
                            ver2 = string.Empty,
                            ver3 = string.Empty,
                            ver4 = string.Empty,
                            date = string.Empty,
                            fullFileName = string.Empty,
                            fileCheckSum = string.Empty,
                            allowUse = string.Empty,
                            note = string.Empty;

                        if (xmlVersionItem.Attributes["ver1"] != null)
                        {
                            ver1 = xmlVersionItem.Attributes["ver1"].Value;
                        }
                        if (xmlVersionItem.Attributes["ver2"] != null)
                        {
                            ver2 = xmlVersionItem.Attributes["ver2"].Value;
                        }
                        if (xmlVersionItem.Attributes["ver3"] != null)
                        {
                            ver3 = xmlVersionItem.Attributes["ver3"].Value;
                        }
                        if (xmlVersionItem.Attributes["ver4"] != null)
                        {
                            ver4 = xmlVersionItem.Attributes["ver4"].Value;
                        }
                        if (xmlVersionItem.Attributes["date"] != null)
                        {
                            date = xmlVersionItem.Attributes["date"].Value;
                        }
                        XmlNode xmlItem = xmlVersionItem.SelectSingleNode("fullfilename");
                        if (xmlItem != null)
                        {
                            fullFileName = xmlItem.InnerText;
                        }
                        xmlItem = xmlVersionItem.SelectSingleNode("filechecksum");
                        if (xmlItem != null)
                        {
                            fileCheckSum = xmlItem.InnerText;
                        }
                        xmlItem = xmlVersionItem.SelectSingleNode("allowuse");
                        if (xmlItem != null)
                        {
                            allowUse = xmlItem.InnerText;
                        }
                        xmlItem = xmlVersionItem.SelectSingleNode("note");
                        if (xmlItem != null)
                        {
                            note = xmlItem.InnerText;
                        }

                        // Entries that fail decoding, such as those with a bad date, a missing
                        // checksum or an allowuse word that does not parse, are dropped without
                        // any error.
                        var appVerForUpdate = new AppVersionForUpdate(ver1, ver2, ver3, ver4, date, fullFileName, fileCheckSum, allowUse,
                            note);
                        if (appVerForUpdate.IssuccessfullyDecoded)
                        {
                            VersionList.Add(appVerForUpdate);
                        }
                    }
                }
            }
        }

        #endregion
        #region FindVersionCurrent
        
        /// <summary>
        /// Picks the first list entry whose version compares Equal to AppInfo.Version. When none
        /// matches, it builds an entry from AppInfo.Version with fixed date and text values and
        /// AllowUse Yes, so an unlisted running version is treated as usable and can still be
        /// updated. The early return after the loop relies on VersionCurrent having been reset by
        /// TryFindUpdateAsync.
        /// </summary>
        private void FindVersionCurrent()
        {
            if (VersionList == null)
            {
                return;
            }

            foreach (AppVersionForUpdate appVersion in VersionList)
            {
                if (appVersion == null || AppInfo == null || AppInfo.Version == null) continue;

                if (appVersion.Version.Compare(AppInfo.Version) == AppVersionCompare.Equal)
                {
                    VersionCurrent = appVersion;
                    break;
                }
            }

            if (VersionCurrent != null)
            {
                return;
            }

            if (AppInfo == null) return;
            if (AppInfo.Version == null) return;

            VersionCurrent = new AppVersionForUpdate(
                    AppInfo.Version.Ver1.ToString(CultureInfo.InvariantCulture),
                    AppInfo.Version.Ver2.ToString(CultureInfo.InvariantCulture),
                    AppInfo.Version.Ver3.ToString(CultureInfo.InvariantCulture),
                    AppInfo.Version.Ver4.ToString(CultureInfo.InvariantCulture),
                    "20140101",
                    "FullFileName",
                    "FileCheckSum",
                    VersionInfoAllowUse.Yes.ToString(),
                    string.Empty
                );
        }
        #endregion
        #region FindVersionForUpdate

        /// <summary>
        /// Keeps the allowed entry that ranks highest among those comparing LeftMore against
        /// VersionCurrent. Example: entries A (Yes), B (Beta) and C (No) all compare LeftMore than
        /// the current version, and B compares LeftMore than A. Without beta the result is A, with
        /// beta it is B, and C is never picked.
        /// </summary>
        private void FindVersionForUpdate(bool allowBetaVersions)
        {
            if (VersionList == null)
            {
                return;
            }

            if (VersionCurrent == null)
            {
                return;
            }

            foreach (AppVersionForUpdate appVersion in VersionList)
            {
                if (appVersion == null) continue;

                if (appVersion.Version.Compare(VersionCurrent.Version) != AppVersionCompare.LeftMore)
                {
                    continue;
                }

                // Only Yes and Beta entries pass this first filter.
                if (appVersion.AllowUse != VersionInfoAllowUse.Yes & appVersion.AllowUse != VersionInfoAllowUse.Beta)
                {
                    continue;
                }

                // Beta entries additionally need allowBetaVersions.
                if (allowBetaVersions == false & appVersion.AllowUse != VersionInfoAllowUse.Yes)
                {
                    continue;
                }

                // The first qualifying entry is taken as it is; later ones replace it only when
                // they compare LeftMore against it, so among equal versions the earliest in the
                // list stays.
                if (VersionForUpdate == null)
                {
                    VersionForUpdate = appVersion;
                    continue;
                }

                if (appVersion.Version.Compare(VersionForUpdate.Version) == AppVersionCompare.LeftMore)
                {
                    VersionForUpdate = appVersion;
                }
            }

            // Fallback used when the running version is marked No and the first pass found
            // nothing: Undesirable entries become acceptable too. Any Yes entry ahead of the
            // current version would already have been picked above, so in practice this pass
            // returns the highest Undesirable entry. Beta entries are not considered here, even
            // when allowBetaVersions is set.
            if (VersionCurrent.AllowUse == VersionInfoAllowUse.No & VersionForUpdate == null)
            {
                foreach (AppVersionForUpdate appVersion in VersionList)
                {
                    if (appVersion == null) continue;

                    if (appVersion.Version.Compare(VersionCurrent.Version) != AppVersionCompare.LeftMore)
                    {
                        continue;
                    }

                    if (appVersion.AllowUse != VersionInfoAllowUse.Yes & appVersion.AllowUse != VersionInfoAllowUse.Undesirable)
                    {
                        continue;
                    }

                    if (VersionForUpdate == null)
                    {
                        VersionForUpdate = appVersion;
                        continue;
                    }

                    if (appVersion.Version.Compare(VersionForUpdate.Version) == AppVersionCompare.LeftMore)
                    {
                        VersionForUpdate = appVersion;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the characters of s in reverse order; a null s throws.
        /// </summary>
        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}
