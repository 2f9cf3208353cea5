/*
 * Builds the folders offered as restore targets for data files and for log files. Init starts from
 * the instance's default data and log folders. It then walks every BaseFile of every Base,
 * normalises each file's folder, and either adds a new RestorePath or records the database on the
 * existing one, grouped as system, user or other. SetDescriptions then writes a one-line label per
 * folder with the database counts and the path, shortened in the middle when long.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using quaveriaSql;
using garmeVex.ViewModel.Jam;

namespace caldeTix.Model {

    /// <summary>
    /// One candidate folder. Path is fixed at construction, IsDefault marks the instance's default
    /// folder, and the three lists hold upper-cased database names grouped by Base.ETypeBase.
    /// </summary>
    public class RestorePath : BaseViewModel {
        private string _path;
        private string _description;

        public bool IsDefault { get; private set; }
        public string Path {
            get { return _path; }
            private set {
                _path = value;
                this.RaisePropertyChanged("Path");
            }
        }
        public string Description {
            get {
                return _description;
            }
            set {
                _description = value;
                this.RaisePropertyChanged("Description");
            }
        }

        public readonly List<string> SystemBases = new List<string>();
        public readonly List<string> UserBases = new List<string>();
        public readonly List<string> OtherBases = new List<string>();

        public RestorePath(string path, bool isDefault) {
            this.Path = path;
            this.IsDefault = isDefault;
        }

        public RestorePath(string path, bool isDefault, string description) {
            this.Path = path;
            this.IsDefault = isDefault;
            this.Description = description;
        }
    }

    public class RestorePaths : BaseModel {

        private Bases _bases;
        private Instance _instance;

        /// <summary>
        /// ObservableCollection raises its own events on each Add and Clear; the
        /// RaisePropertyChanged calls in Clear and Init add one more notice once a rebuild is done.
        /// </summary>
        public ObservableCollection<RestorePath> PathDatas = new ObservableCollection<RestorePath>();
        public ObservableCollection<RestorePath> PathLogs = new ObservableCollection<RestorePath>();

        public RestorePaths() {
        }

        public void Clear() {
            this.PathDatas.Clear();
            this.PathLogs.Clear();
            this._bases = null;
            this._instance = null;
            this.RaisePropertyChanged("PathDatas");
            this.RaisePropertyChanged("PathLogs");
        }

        public void Init(Bases bases, Instance instance) {
            this.Clear();

            this._bases = bases;
            this._instance = instance;

            // A null instance skips both default folders, and an empty PathData or PathLog skips
            // just that one.
            if (this._instance != null) {
                if (!string.IsNullOrEmpty(this._instance.PathData)) {
                    // Passed through IO_Path_AddBackslash and ToUpper, the same steps used for
                    // file folders below, so a file lying in the default folder finds this entry
                    // and is recorded on it.
                    string path = welvoVex.Jam.IO_Path_AddBackslash(this._instance.PathData).ToUpper();
                    this.PathDatas.Add(new RestorePath(path, true));
                }

                if (!string.IsNullOrEmpty(this._instance.PathLog)) {
                    string path = welvoVex.Jam.IO_Path_AddBackslash(this._instance.PathLog).ToUpper();
                    this.PathLogs.Add(new RestorePath(path, true));
                }
            }

            // _bases must not be null here, though _instance may be.
            foreach (Base itemBase in this._bases.BaseList) {
                string nameBase = itemBase.Name.ToUpper();

                foreach (BaseFile itemBFile in itemBase.BaseFileList) {
                    // GetDirectoryName drops the file name, e.g. "d:\sql\db1.mdf" gives "d:\sql",
                    // which then gets the same normalising as the defaults.
                    string pathData = welvoVex.Jam.IO_Path_AddBackslash(Path.GetDirectoryName(itemBFile.FullFileName)).ToUpper();

                    // Any other FileType value is ignored.
                    switch (itemBFile.FileType) {
                        case EBaseFileType.Rows: {
                            // SingleOrDefault throws if two entries share a path; that cannot
                            // arise, because each path is added only after this lookup misses.
                            RestorePath pathDataExist = this.PathDatas.SingleOrDefault(i => i.Path == pathData);

                            if (pathDataExist == null) {
                                AddPath(pathData, nameBase, itemBase.Type, this.PathDatas);
                            }
                            else {
                                EditPath(pathDataExist, nameBase, itemBase.Type);
                            }

                            break; }
                        case EBaseFileType.Log: {
                            RestorePath pathDataExist = this.PathLogs.SingleOrDefault(i => i.Path == pathData);

                            if (pathDataExist == null) {
                                AddPath(pathData, nameBase, itemBase.Type, this.PathLogs);
                            }
                            else {
                                EditPath(pathDataExist, nameBase, itemBase.Type);
                            }

                            break; }
                    }
                }
            }

            SetDescriptions(this.PathDatas);
            SetDescriptions(this.PathLogs);
            this.RaisePropertyChanged("PathDatas");
            this.RaisePropertyChanged("PathLogs");
        }

        /// <summary>
        /// Folders found through files are never default. The database name goes into exactly one
        /// list, and Report databases land in OtherBases.
        /// </summary>
        private static void AddPath(string pathName, string baseName, Base.ETypeBase typeBase, ICollection<RestorePath> items) {
            var item = new RestorePath(pathName, false);

            switch (typeBase) {
                case Base.ETypeBase.User:
                    item.UserBases.Add(baseName);
                    break;

                case Base.ETypeBase.System:
                    item.SystemBases.Add(baseName);
                    break;

                default:
                    item.OtherBases.Add(baseName);
                    break;
            }

            items.Add(item);
        }

        /// <summary>
        /// Adds the name only when missing, so a database with several files in one folder is
        /// listed once. Init upper-cases names first, so the check ignores case in effect.
        /// </summary>
        private static void EditPath(RestorePath path, string baseName, Base.ETypeBase typeBase) {
            switch (typeBase) {
                case Base.ETypeBase.User:
                    if (path.UserBases.All(i => i != baseName)) {
                        path.UserBases.Add(baseName);
                    }
                    break;

                case Base.ETypeBase.System:
                    if (path.SystemBases.All(i => i != baseName)) {
                        path.SystemBases.Add(baseName);
                    }
                    break;

                default:
                    if (path.OtherBases.All(i => i != baseName)) {
                        path.OtherBases.Add(baseName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds each label by appending to Description, relying on Init to supply fresh items
        /// with no earlier text.
        /// </summary>
        private static void SetDescriptions(IEnumerable<RestorePath> paths) {
            foreach (RestorePath item in paths) {
                if (item.IsDefault) {
                    item.Description = "<DEFAULT PATH>";
                }

                // Example: a default folder holding 2 system and 3 user databases reads "<DEFAULT
                // PATH>, 2 system base(s), 3 user base(s): D:\SQL\".
                if (item.SystemBases.Count > 0) {
                    if (!string.IsNullOrEmpty(item.Description))
                        item.Description += ", ";
                    item.Description += string.Format("{0} system base(s)", item.SystemBases.Count);
                }

                // Report databases in OtherBases are counted together with the user ones.
                if (item.UserBases.Count > 0 || item.OtherBases.Count > 0) {
                    if (!string.IsNullOrEmpty(item.Description))
                        item.Description += ", ";
                    item.Description += string.Format("{0} user base(s)", item.UserBases.Count + item.OtherBases.Count);
                }

                if (!string.IsNullOrEmpty(item.Path)) {
                    // Description is never null here: default entries have their label, and every
                    // other entry holds at least one database.
                    if (item.Path.Length + item.Description.Length <= 98) {
                        item.Description += ": " + item.Path;
                    }
                    else {
                        // Example: a 40-character Description and a 70-character path total 110,
                        // which exceeds 98. So len is 58; taking off 7 for "  ...  " leaves 51,
                        // split as 25 and 26. The text becomes ": " + Left(path, 25) + "  ...  " +
                        // Right(path, 26), 100 characters in all.
                        int len = 98 - item.Description.Length;

                        len -= 7;
                        int len1 = len / 2;
                        int len2 = len - len1;

                        item.Description += ": " + welvoVex.Jam.Left(item.Path, len1) + "  ...  " + welvoVex.Jam.Right(item.Path, len2);
                    }
                }
            }
        }
    }
}
