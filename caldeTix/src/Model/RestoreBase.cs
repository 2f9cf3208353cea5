/*
 * Tracks one backup file chosen for restore: its location, the target database name, the target
 * data and log folders, whether it is selected, the restore mode, any error and progress. Both
 * constructors set the file, take the file name without its extension as the default database
 * name, select the item and set Notstarted. SetStatusPercent maps a percentage onto Status in 5%
 * steps. StatusText and StatusRate turn Status into a label and a number from 0 to 100. Renaming
 * the database resets the status and clears any earlier error.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using quaveriaSql;
using garmeVex;
using garmeVex.ViewModel.Jam;

namespace caldeTix.Model {
    public class RestoreBase : BaseModel {
        private string _baseName;
        /// <summary>
        /// Backs FullFileName; FilePath, FileName and DefaultBaseName are recomputed from it on
        /// every read.
        /// </summary>
        private string _fullFileName;
        private string _pathMdf;
        private string _pathLdf;
        private bool _isSelected;
        private Exception _restoreException;
        private EBaseRestore _status;
        private EBaseRestoreMode _baseRestoreMode;

        public RestoreBase(string filePath, string fileName) {
            // If fileName is rooted, Path.Combine returns it unchanged and filePath is ignored.
            filePath = welvoVex.Jam.IO_Path_AddBackslash(filePath);
            this.FullFileName = Path.Combine(filePath, fileName);

            // Must come after FullFileName is set, since DefaultBaseName reads it:
            // "D:\Bak\Sales.bak" gives "Sales".
            this.BaseName = this.DefaultBaseName;
            this.IsSelected = true;
            this.Status = EBaseRestore.Notstarted;
        }

        /// <summary>
        /// Takes the path as given, without the backslash step of the other constructor.
        /// </summary>
        public RestoreBase(string fullFileName) {
            this.FullFileName = fullFileName;
            this.BaseName = this.DefaultBaseName;
            this.IsSelected = true;
            this.Status = EBaseRestore.Notstarted;
        }

        public string BaseName {
            get { return _baseName; }
            set {
                // Only an equal non-null name returns early, and the comparison is case-sensitive,
                // so "sales" after "Sales" still counts as a change. Any change, including to or
                // from null, resets Status to Notstarted and clears RestoreException, so the item
                // loses the result of an earlier attempt.
                if (_baseName != null && value != null && _baseName.Equals(value)) {
                    return;
                }

                _baseName = value;
                this.Status = EBaseRestore.Notstarted;
                this.RestoreException = null;
                this.RaisePropertyChanged("BaseName");
            }
        }

        private string DefaultBaseName {
            // Drops only the last extension: "db.full.bak" gives "db.full".
            get { return Path.GetFileNameWithoutExtension(this.FileName); }
        }

        /// <summary>
        /// Adds only the missing bracket: "Sales" and "[Sales" both become "[Sales]", "[Sales]"
        /// stays as it is, and a null or empty name yields null.
        /// </summary>
        public string BaseNameBracket {
            get {
                if (this.BaseName == null) {
                    return null;
                }

                if (string.IsNullOrEmpty(this.BaseName)) {
                    return null;
                }
                else {
                    String result = this.BaseName;

                    if (welvoVex.Jam.Left(result, 1) != "[") {
                        result = "[" + result;
                    }

                    if (welvoVex.Jam.Right(result, 1) != "]") {
                        result = result + "]";
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Null means unknown: either never measured, or the file could not be read.
        /// </summary>
        public long? FileSizeBytes { get; set; }

        public void TrySetFileSizeBytes() {
            // Any exception from FileInfo or its Length, such as a missing file or a malformed
            // path, leaves FileSizeBytes null instead of reaching the caller.
            try {
                // FilePath already ends in the separator added by IO_Path_AddBackslash, so plain
                // concatenation rebuilds the full name.
                FileInfo fi = new FileInfo(this.FilePath + this.FileName);
                this.FileSizeBytes = fi.Length;
            }
            catch (Exception) {
                this.FileSizeBytes = null;
            }
        }

        public string FilePath {
            get {
                // Recomputed from FullFileName on every read, e.g. "D:\Bak\Sales.bak" gives
                // "D:\Bak" before the backslash is added.
                return welvoVex.Jam.IO_Path_AddBackslash(Path.GetDirectoryName(this.FullFileName));
            }
        }

        public string FileName {
            get { return Path.GetFileName(this.FullFileName); }
        }

        public string FullFileName {
            get { return _fullFileName; }
            set {
                // Only an equal non-null value is skipped. Changing the file does not update
                // BaseName or Status, so a name taken from the old file stays.
                if (_fullFileName != null && _fullFileName.Equals(value)) {
                    return;
                }

                _fullFileName = value;
                this.RaisePropertyChanged("FullFileName");
            }
        }

        /// <summary>
        /// Raises a change on every set, even when the value is the same.
        /// </summary>
        public string PathMdf {
            get { return _pathMdf; }
            set {
                _pathMdf = value;
                this.RaisePropertyChanged("PathMdf");
            }
        }

        public string PathLdf {
            get { return _pathLdf; }
            set {
                _pathLdf = value;
                this.RaisePropertyChanged("PathLdf");
            }
        }

        /// <summary>
        /// Both constructors set this to true, so new items start selected.
        /// </summary>
        public Boolean IsSelected {
            get { return _isSelected; }
            set {
                _isSelected = value;
                this.RaisePropertyChanged("IsSelected");
            }
        }

        public Exception RestoreException {
            get { return _restoreException; }
            set {
                _restoreException = value;
                this.RaisePropertyChanged("RestoreException");
            }
        }

        /// <summary>
        /// StatusText and StatusRate are computed from Status and have no setters, so their change
        /// notices are raised here on every set.
        /// </summary>
        public EBaseRestore Status {
            get { return _status; }
            set {
                _status = value;
                this.RaisePropertyChanged("Status");
                this.RaisePropertyChanged("StatusText");
                this.RaisePropertyChanged("StatusRate");
            }
        }

        /// <summary>
        /// Maps each status to its label; a value not listed here falls back to the enum name.
        /// </summary>
        public String StatusText {
            get {
                switch (this.Status) {
                    case EBaseRestore.Notstarted:
                        return "not started";

                    case EBaseRestore.Skip:
                        return "skipped";

                    case EBaseRestore.Wait:
                        return "waiting...";

                    case EBaseRestore.Cancel:
                        return "cancelling";

                    case EBaseRestore.Restore:
                        return "restoring...";

                    // SetStatusPercent chooses this for anything under 5%, so early progress shows
                    // this label rather than a number.
                    case EBaseRestore.RestoreLess5:
                        return "restoring... (less than 5%)";

                    case EBaseRestore.Restore5:
                        return "restoring... (5%)";

                    case EBaseRestore.Restore10:
                        return "restoring... (10%)";

                    case EBaseRestore.Restore15:
                        return "restoring... (15%)";

                    case EBaseRestore.Restore20:
                        return "restoring... (20%)";

                    case EBaseRestore.Restore25:
                        return "restoring... (25%)";

                    case EBaseRestore.Restore30:
                        return "restoring... (30%)";

                    case EBaseRestore.Restore35:
                        return "restoring... (35%)";

                    case EBaseRestore.Restore40:
                        return "restoring... (40%)";

                    case EBaseRestore.Restore45:
                        return "restoring... (45%)";

                    case EBaseRestore.Restore50:
                        return "restoring... (50%)";

                    case EBaseRestore.Restore55:
                        return "restoring... (55%)";

                    case EBaseRestore.Restore60:
                        return "restoring... (60%)";

                    case EBaseRestore.Restore65:
                        return "restoring... (65%)";

                    case EBaseRestore.Restore70:
                        return "restoring... (70%)";

                    case EBaseRestore.Restore75:
                        return "restoring... (75%)";

                    case EBaseRestore.Restore80:
                        return "restoring... (80%)";

                    case EBaseRestore.Restore85:
                        return "restoring... (85%)";

                    case EBaseRestore.Restore90:
                        return "restoring... (90%)";

                    case EBaseRestore.Restore95:
                        return "restoring... (95%)";

                    case EBaseRestore.Success:
                        return "success";

                    case EBaseRestore.Error:
                        return "error";

                    default:
                        return this.Status.ToString();
                }
            }
        }

        /// <summary>
        /// Progress as a number from 0 to 100 in steps of 5. Each RestoreN gives N, Success gives
        /// 100, and every state without measured progress, Error included, gives 0.
        /// </summary>
        public int StatusRate {
            get {
                switch (this.Status) {
                    case EBaseRestore.Notstarted:
                    case EBaseRestore.Skip:
                    case EBaseRestore.Wait:
                    case EBaseRestore.Cancel:
                    case EBaseRestore.Restore:
                    case EBaseRestore.RestoreLess5:
                        return 0;

                    case EBaseRestore.Restore5:
                        return 5;

                    case EBaseRestore.Restore10:
                        return 10;

                    case EBaseRestore.Restore15:
                        return 15;

                    case EBaseRestore.Restore20:
                        return 20;

                    case EBaseRestore.Restore25:
                        return 25;

                    case EBaseRestore.Restore30:
                        return 30;

                    case EBaseRestore.Restore35:
                        return 35;

                    case EBaseRestore.Restore40:
                        return 40;

                    case EBaseRestore.Restore45:
                        return 45;

                    case EBaseRestore.Restore50:
                        return 50;

                    case EBaseRestore.Restore55:
                        return 55;

                    case EBaseRestore.Restore60:
                        return 60;

                    case EBaseRestore.Restore65:
                        return 65;

                    case EBaseRestore.Restore70:
                        return 70;

                    case EBaseRestore.Restore75:
                        return 75;

                    case EBaseRestore.Restore80:
                        return 80;

                    case EBaseRestore.Restore85:
                        return 85;

                    case EBaseRestore.Restore90:
                        return 90;

                    case EBaseRestore.Restore95:
                        return 95;

                    case EBaseRestore.Success:
                        return 100;

                    case EBaseRestore.Error:
                        return 0;

                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Each status is the lower edge of its 5% bucket: 37.5 gives Restore35, 4.9 or any
        /// negative value gives RestoreLess5, and 95, 100 or 150 give Restore95. A NaN fails every
        /// comparison and also ends in Restore95. Success is never set here; it has to be assigned
        /// to Status directly.
        /// </summary>
        public void SetStatusPercent(float percent) {
            if (percent < 5) {
                this.Status = EBaseRestore.RestoreLess5;
            }
            else if (percent < 10) {
                this.Status = EBaseRestore.Restore5;
            }
            else if (percent < 15) {
                this.Status = EBaseRestore.Restore10;
            }
            else if (percent < 20) {
                this.Status = EBaseRestore.Restore15;
            }
            else if (percent < 25) {
                this.Status = EBaseRestore.Restore20;
            }
            else if (percent < 30) {
                this.Status = EBaseRestore.Restore25;
            }
            else if (percent < 35) {
                this.Status = EBaseRestore.Restore30;
            }
            else if (percent < 40) {
                this.Status = EBaseRestore.Restore35;
            }
            else if (percent < 45) {
                this.Status = EBaseRestore.Restore40;
            }
            else if (percent < 50) {
                this.Status = EBaseRestore.Restore45;
            }
            else if (percent < 55) {
                this.Status = EBaseRestore.Restore50;
            }
            else if (percent < 60) {
                this.Status = EBaseRestore.Restore55;
            }
            else if (percent < 65) {
                this.Status = EBaseRestore.Restore60;
            }
            else if (percent < 70) {
                this.Status = EBaseRestore.Restore65;
            }
            else if (percent < 75) {
                this.Status = EBaseRestore.Restore70;
            }
            else if (percent < 80) {
                this.Status = EBaseRestore.Restore75;
            }
            else if (percent < 85) {
                this.Status = EBaseRestore.Restore80;
            }
            else if (percent < 90) {
                this.Status = EBaseRestore.Restore85;
            }
            else if (percent < 95) {
                this.Status = EBaseRestore.Restore90;
            }
            else {
                this.Status = EBaseRestore.Restore95;
            }
        }

        /// <summary>
        /// Raises a change on every set, even when the value is the same.
        /// </summary>
        public EBaseRestoreMode BaseRestoreMode {
            get { return _baseRestoreMode; }
            set {
                _baseRestoreMode = value;
                this.RaisePropertyChanged("BaseRestoreMode");
            }
        }
    }
}
