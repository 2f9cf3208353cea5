/*
 * Runs a restore wizard: backup files are gathered into RestoreBases, data and log target paths
 * are chosen, then the restore runs and can be skipped. CurrentPage holds the wizard step, and
 * every command's Can getter reads it to enable or disable that command. Init must be called with
 * a connection string first, because it prepares the query depot, instance, bases and RestorePaths
 * that later steps read. OnRestoreStart copies the chosen paths onto each RestoreBase and awaits
 * the asynchronous restore. While that await is pending, OnRestoreCancel asks RestoreBases to skip
 * the items that are still waiting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using quaveriaSql;
using caldeTix.Model;
using welvoVex;
using garmeVex;
using garmeVex.ViewModel.Jam;
// ReSharper disable RedundantStringFormatCall

namespace caldeTix.ViewModel
{
	public class RestoreViewModel : BaseViewModel
	{
		/// <summary>
		/// LocateFilesManual is a sub-page of the locate step with its own Ok and Cancel commands,
		/// and RunCancel is entered only after a skip request that affected at least one base.
		/// </summary>
		public enum ECurrentPage { LocateFilesList, LocateFilesManual, AssignXdf, RunPrepare, Run, RunCancel }

		/// <summary>
		/// Each routed command is wired to a Can and Exec pair in RegisterCommands, so a new
		/// command needs an entry there.
		/// </summary>
		public static readonly RoutedCommand        CurrentPageNext                     = new RoutedCommand();
		public static readonly RoutedCommand        CurrentPagePrev                     = new RoutedCommand();
		public static readonly RoutedCommand        BackupFilesLocate                   = new RoutedCommand();
		public static readonly RoutedCommand        BackupFilesRemove                   = new RoutedCommand();
		public static readonly RoutedCommand        BackupFilesLocateManualOpen         = new RoutedCommand();       
		public static readonly RoutedCommand        BackupFilesLocateManualOk           = new RoutedCommand();       
		public static readonly RoutedCommand        BackupFilesLocateManualCancel       = new RoutedCommand();       
	    public static readonly RoutedCommand        PathMdfChange                       = new RoutedCommand();
	    public static readonly RoutedCommand        PathLdfChange                       = new RoutedCommand();
                                                                                        
		public static readonly RoutedCommand        ShowRestoreException                = new RoutedCommand();

		/// <summary>
		/// The same query depot is passed to the instance, the bases, RestorePaths and the restore
		/// itself, so all of them use the connection string given to Init.
		/// </summary>
		private readonly QueryDepot _queryDepot   = new QueryDepot();
	    private readonly Instance   _instance     = new Instance();
	    private readonly Bases      _bases        = new Bases();
		private string              _connectionString;
		private ECurrentPage        _currentPage;
		public readonly RestoreBases RestoreBases;
	    /// <summary>
	    /// Filled by InstanceInit with candidate data and log folders; the first entry of each list
	    /// becomes the default when the user picks none.
	    /// </summary>
	    public RestorePaths RestorePaths = new RestorePaths();
		private string              _locateFilesManualPath;
		private string              _locateFilesManualFiles;
		/// <summary>
		/// Target log and data paths chosen on the AssignXdf page; OnRestoreStart copies them onto
		/// each base.
		/// </summary>
		private string              _pathLdf;
		private string              _pathMdf;
		
		/// <summary>
		/// Starts on the file list page; CommandSink must exist before RegisterCommands adds
		/// handlers to it.
		/// </summary>
		public RestoreViewModel()
		{
            RestoreBases     = new RestoreBases();
			CurrentPage       = ECurrentPage.LocateFilesList;
			CommandSink       = new CommandSink();
			RegisterCommands();
		}

		public void Init(string connectionString)
		{
			_connectionString = connectionString;
			// ConnectionString returns the field that was just set, so the depot receives the
			// argument unchanged.
			_queryDepot.Init(ConnectionString);
			//
			InstanceInit();
		}
		
		/// <summary>
		/// Reloads instance and bases data, then rebuilds RestorePaths from them, in that order; it
		/// runs again after every restore so the path lists reflect the current server state.
		/// </summary>
		private void InstanceInit()
		{
            _instance.Init(_connectionString, _queryDepot);
            _bases   .Init(_connectionString, _queryDepot);
		    RestorePaths.Init(_bases, _instance);
            // Raises a change named Init, which is not a property of this class, as a signal that
            // initialisation finished.
            RaisePropertyChanged("Init");
		}

		public string ConnectionString
	    {
            get { return _connectionString; }
	    }

        /// <summary>
        /// Only meaningful after Init, because it reads from the instance that InstanceInit fills.
        /// </summary>
        public string ConnectionServerName
	    {
		    get { return _instance.InstanceName; }
	    }

        #region property state
        
        public ECurrentPage CurrentPage 
		{
			get { return _currentPage; }
			// The setter raises a change for every property derived from the page so that bindings
			// refresh; a new page-dependent property must be added to this list.
			set
			{
				_currentPage = value;
				RaisePropertyChanged("CurrentPage");
				RaisePropertyChanged("CurrentPageVisiblePrevButton");
				RaisePropertyChanged("CurrentPageTextNextButton");
				RaisePropertyChanged("StepBorderLocateFiles");
				RaisePropertyChanged("StepBorderAssignXdf");
				RaisePropertyChanged("StepBorderRun");
			}
		}

        public string CurrentPageTextNextButton
        {
			get
			{
				// On Run the Next button performs a skip, so it reads Skip; on RunCancel it reads
				// Skipped while the command is disabled.
				switch (CurrentPage)
				{
					case ECurrentPage.LocateFilesList:
					case ECurrentPage.LocateFilesManual:
					case ECurrentPage.AssignXdf:
						return "Next";
					case ECurrentPage.RunPrepare:
						return "Run";
					case ECurrentPage.Run:
						return "Skip";
					case ECurrentPage.RunCancel:
						return "Skipped";
					default:
						// An enum value without a case throws instead of showing some default
						// text.
						throw new ArgumentOutOfRangeException();
				}
			}
		
	    }

        public string CurrentPageTextPrevButton
        {
			get
			{
				return "Prev";
			}
		
	    }

        public Thickness StepBorderLocateFiles
		{
			get
			{
                // A step header is underlined with a 5-unit bottom border while the page belongs
                // to that step; both locate pages map to this first step.
                return CurrentPage == ECurrentPage.LocateFilesList | CurrentPage == ECurrentPage.LocateFilesManual ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 0, 0);
			}
        }
        public Thickness StepBorderAssignXdf
		{
			get
			{
                return CurrentPage == ECurrentPage.AssignXdf ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 0, 0);
			}
		}
        public Thickness StepBorderRun
		{
			get
			{
                // The run step covers three pages: preparation, a running restore and a restore
                // being skipped.
                return CurrentPage == ECurrentPage.RunPrepare | CurrentPage == ECurrentPage.Run | CurrentPage == ECurrentPage.RunCancel ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 0, 0);
			}
        }


        public int RestoreBasesTotal
        {
            get { return RestoreBases.CountBases; }
        }

        /// <summary>
        /// Counts bases that are finished in any way; for example 1 error, 2 skipped and 3
        /// successful gives 6, to compare with RestoreBasesTotal.
        /// </summary>
        public int RestoreBasesCurrent
        {
            get { return RestoreBases.CountBasesRestoreError + RestoreBases.CountBasesRestoreSkip + RestoreBases.CountBasesRestoreSuccess; }
        }
        
        public string TextRestore
        {
            get
            {
                // A null list or an empty list gives the plain label; otherwise 1 gives "Restore
                // base" and 3 gives "Restore 3 bases".
                if (RestoreBases == null || RestoreBases.List == null) return "Restore";
                if (RestoreBases.List.Count <= 0) return "Restore";
                if (RestoreBases.List.Count == 1) return "Restore base";
                // The page setter does not raise TextRestore, so each method that changes the list
                // raises it itself.
                return string.Format("Restore {0} bases", RestoreBases.List.Count);
            }
        }

        
        // Locate Files
        public string LocateFilesManualPath
        {
            get
            {
                return _locateFilesManualPath;
            }
            // Folder typed on the manual page; it is cleared by both Ok and Cancel.
            set
            {
                _locateFilesManualPath = value;
                RaisePropertyChanged("LocateFilesManualPath");
            }
        }
        
        public string LocateFilesManualFiles
        {
            get
            {
                return _locateFilesManualFiles;
            }
            // Holds file names, one per line, that Ok joins to the folder.
            set
            {
                _locateFilesManualFiles = value;
                RaisePropertyChanged("LocateFilesManualFiles");
            }
        }

        // Assign Xdf
        public string PathLdf
        {
            get { return _pathLdf; }
            // Set from a RestorePaths choice or, when still empty on leaving AssignXdf, from the
            // first log candidate.
            set
            {
                _pathLdf = value;
                RaisePropertyChanged("PathLdf");
            }
        }
        
        public string PathMdf
        {
            get { return _pathMdf; }
            set
            {
                _pathMdf = value;
                RaisePropertyChanged("PathMdf");
            }
        }

        // Run //

        public bool IsBizy
        {
            // True only while a restore is running or being skipped.
            get { return CurrentPage == ECurrentPage.Run | CurrentPage == ECurrentPage.RunCancel; }
        }
        
        #endregion property state

		#region command
		
		private void RegisterCommands() 
		{
			// The handlers that take a parameter cast it with as, so a parameter of another type
			// reaches them as null.
			CommandSink.RegisterCommand(CurrentPageNext                     , param => CanCurrentPageNext, param => ExecCurrentPageNext());
			CommandSink.RegisterCommand(CurrentPagePrev                     , param => CanCurrentPagePrev, param => ExecCurrentPagePrev());
			CommandSink.RegisterCommand(BackupFilesLocate                   , param => CanBackupFilesLocate, param => ExecBackupFilesLocate());
			CommandSink.RegisterCommand(BackupFilesRemove                   , param => CanBackupFilesRemove, param => ExecBackupFilesRemove(param as RestoreBase));
			CommandSink.RegisterCommand(BackupFilesLocateManualOpen         , param => CanBackupFilesLocateManualOpen, param => ExecBackupFilesLocateManualOpen());
			CommandSink.RegisterCommand(BackupFilesLocateManualOk           , param => CanBackupFilesLocateManualOk, param => ExecBackupFilesLocateManualOk());
			CommandSink.RegisterCommand(BackupFilesLocateManualCancel       , param => CanBackupFilesLocateManualCancel, param => ExecBackupFilesLocateManualCancel());
			CommandSink.RegisterCommand(PathMdfChange                       , param => CanPathMdfChange, param => ExecPathMdfChange(param as RestorePath));
			CommandSink.RegisterCommand(PathLdfChange                       , param => CanPathLdfChange, param => ExecPathLdfChange(param as RestorePath));
			CommandSink.RegisterCommand(ShowRestoreException                , param => CanShowRestoreException, param => ExecShowRestoreException(param as RestoreBase));
		}

        // CurrentPageNext //
        public bool CanCurrentPageNext
		{
			get
			{
                // Next needs at least one backup in the list. The manual page relies on its own Ok
                // and Cancel. On Run, Next means skip, and it is disabled on RunCancel so the skip
                // cannot be repeated.
                switch (CurrentPage)
				{
					case ECurrentPage.LocateFilesList:
						return RestoreBases.List.Count > 0;
                    case ECurrentPage.LocateFilesManual:
                        return false;
					case ECurrentPage.AssignXdf:
						return true;
					case ECurrentPage.RunPrepare:
                        return RestoreBases.List.Count > 0;
					case ECurrentPage.Run:
						return true;
					case ECurrentPage.RunCancel:
						return false;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}
		
		/// <summary>
		/// Pages advance LocateFilesList, then AssignXdf, then RunPrepare. Next starts the restore
		/// on RunPrepare and asks for a skip on Run. Any other page throws, and the catch reports
		/// it through NotifyException.
		/// </summary>
		public void ExecCurrentPageNext()
		{
            try
            {
                switch (CurrentPage)
                {
                    case ECurrentPage.LocateFilesList:
                        CurrentPage = ECurrentPage.AssignXdf;
                        break;
                    case ECurrentPage.AssignXdf:
                        // Only an empty path is replaced by the first candidate, so a choice made
                        // with PathMdfChange or PathLdfChange is kept; with no candidates the path
                        // stays empty.
                        if (string.IsNullOrEmpty(PathMdf) & RestorePaths.PathDatas.Count > 0) 
                            PathMdf = RestorePaths.PathDatas[0].Path;
                        if (string.IsNullOrEmpty(PathLdf) & RestorePaths.PathLogs.Count > 0) 
                            PathLdf = RestorePaths.PathLogs[0].Path;

                        CurrentPage = ECurrentPage.RunPrepare;
                        break;
                    case ECurrentPage.RunPrepare:
                        // OnRestoreStart is async void, so this call returns at its first await
                        // and later exceptions from it do not reach this catch.
                        OnRestoreStart();
                        break;
                    case ECurrentPage.Run:
                        OnRestoreCancel();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                NotifyException(ex);
            }
		}


        // CurrentPagePrev //
        public bool CanCurrentPagePrev
		{
			get
			{
                // Going back is allowed only from AssignXdf and RunPrepare, the two cases
                // ExecCurrentPagePrev handles.
                switch (CurrentPage)
				{
					case ECurrentPage.LocateFilesList:
                    case ECurrentPage.LocateFilesManual:
						return false;
					case ECurrentPage.AssignXdf:
						return true;
					case ECurrentPage.RunPrepare:
						return true;
                    case ECurrentPage.Run:
                    case ECurrentPage.RunCancel:
						return false;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		public void ExecCurrentPagePrev()
		{
		    try
		    {
                switch (CurrentPage)
                {
                    case ECurrentPage.AssignXdf:
                        CurrentPage = ECurrentPage.LocateFilesList;
                        break;
                    case ECurrentPage.RunPrepare:
                        CurrentPage = ECurrentPage.AssignXdf;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
		        
		    }
		    catch (Exception ex)
		    {
                NotifyException(ex);
		    }
		}

        // BackupFilesLocate //
        public bool CanBackupFilesLocate
        {
			get { return CurrentPage == ECurrentPage.LocateFilesList; }
        }

        public void ExecBackupFilesLocate()
        {
            try
            {
			    var initPath = _instance.PathBackup;
                // The dialog opens in the instance's backup folder, or in the user profile when
                // that folder does not exist.
                if (!System.IO.Directory.Exists(initPath)) initPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var dlg = new Microsoft.Win32.OpenFileDialog
	            {
		            Filter = "Bak Files (*.bak)|*.bak|All Files|*.*",
		            Multiselect = true,
		            Title = "Locate backup file",
		            InitialDirectory = initPath
	            };
                bool? result;
                try
                {
                    result = dlg.ShowDialog();
                }
                catch (UnauthorizedAccessException ex)
                {
                    // When access is denied, the dialog is retried once with an empty start folder
                    // after reporting the folder; if the start folder was already empty, the error
                    // is reported and the method returns.
                    if (string.IsNullOrEmpty(dlg.InitialDirectory))
                    {
                        RaisePropertyChanged("TextRestore");
                        NotifyException(ex, "Error locate backup files");
                        return;
                    }
                    NotifyError(string.Format("Access error to folder{0}{1}", Environment.NewLine, dlg.InitialDirectory));
                    dlg.InitialDirectory = string.Empty;
                    // This second attempt is outside the inner try, so any failure here goes to
                    // the outer catch.
                    result = dlg.ShowDialog();
                }
                catch (Exception ex)
                {
                    RaisePropertyChanged("TextRestore");
                    NotifyException(ex, "Error locate backup files");
                    return;
                }
                // ShowDialog returns false or null when the user cancels, so only a confirmed
                // dialog adds files.
                if (result.HasValue && result.Value)
	            {
                    foreach (var fileName in dlg.FileNames)
                    {
                        RestoreBases.Add(fileName);
                    }
                }
                RaisePropertyChanged("TextRestore");
            }
            catch(Exception ex)
            {
                NotifyException(ex);
            }
        }

    // BackupFilesRemove //
        public bool CanBackupFilesRemove
        {
			// Removal is enabled on every page except Run and RunCancel, so the list stays
			// unchanged while a restore is running.
			get { return !(CurrentPage == ECurrentPage.Run | CurrentPage == ECurrentPage.RunCancel); }
        }

        public void ExecBackupFilesRemove(RestoreBase restoreBase)
        {
            RestoreBases.List.Remove(restoreBase);
            RaisePropertyChanged("TextRestore");
        }

        // BackupFilesLocateManualOpen //
        public bool CanBackupFilesLocateManualOpen
        {
			get { return CurrentPage == ECurrentPage.LocateFilesList; }
        }

        public void ExecBackupFilesLocateManualOpen()
        {
		    try
		    {
                CurrentPage = ECurrentPage.LocateFilesManual;
		    }
		    catch (Exception ex)
		    {
                NotifyException(ex);
		    }
        }

        // BackupFilesLocateManualOk //
        public bool CanBackupFilesLocateManualOk
        {
			// Ok needs at least one of the two inputs: either a file list or a folder.
			get { return CurrentPage == ECurrentPage.LocateFilesManual && (!string.IsNullOrEmpty(LocateFilesManualFiles) | !string.IsNullOrEmpty(LocateFilesManualPath)); }
        }

        public void ExecBackupFilesLocateManualOk()
        {
		    try
		    {
		        // With no file list, the folder string itself is added as a single entry.
		        if (string.IsNullOrEmpty(LocateFilesManualFiles))
		        {
		            // add folder name
		            RestoreBases.Add(LocateFilesManualPath);
		        }
		        else
		        {
                    // ReSharper disable once PossibleNullReferenceException
                    LocateFilesManualPath = Jam.IO_Path_AddBackslash(LocateFilesManualPath);
                    // Splitting "a.bak\r\nb.bak\n" gives "a.bak", "b.bak" and an empty string; the
                    // filter drops the empty one, so a trailing newline adds nothing.
                    var allFiles = LocateFilesManualFiles.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
		            foreach (var file in allFiles.Where(file => !string.IsNullOrEmpty(file)))
		            {
		                // Each name is appended to the folder string returned by
		                // Jam.IO_Path_AddBackslash, which is also written back to
		                // LocateFilesManualPath.
		                RestoreBases.Add(LocateFilesManualPath + file);
		            }
		        }
                // The inputs are cleared after returning to the list page, so the next manual
                // entry starts empty.
                CurrentPage = ECurrentPage.LocateFilesList;
                LocateFilesManualPath = string.Empty;
                LocateFilesManualFiles = string.Empty;
                RaisePropertyChanged("TextRestore");
		    }
		    catch (Exception ex)
		    {
                NotifyException(ex);
		    }
        }

        // BackupFilesLocateManualCancel //
        public bool CanBackupFilesLocateManualCancel
        {
			get { return CurrentPage == ECurrentPage.LocateFilesManual; }
        }

        public void ExecBackupFilesLocateManualCancel()
        {
            try
            {
                CurrentPage = ECurrentPage.LocateFilesList;
                LocateFilesManualPath = string.Empty;
                LocateFilesManualFiles = string.Empty;
            }
            catch (Exception ex)
            {
                NotifyException(ex);
            }
        }

    // PathMdfChange //
        public bool CanPathMdfChange
        {
			get { return CurrentPage == ECurrentPage.AssignXdf; }
        }

        public void ExecPathMdfChange(RestorePath path)
        {
            // An empty candidate path is ignored, so the current choice stays in place.
            if (string.IsNullOrEmpty(path.Path)) return;
            PathMdf = path.Path;
        }

    // PathLdfChange //
        public bool CanPathLdfChange
        {
			get { return CurrentPage == ECurrentPage.AssignXdf; }
        }

        public void ExecPathLdfChange(RestorePath path)
        {
            if (string.IsNullOrEmpty(path.Path)) return;
            PathLdf = path.Path;
        }

    // ShowRestoreException //
        public bool CanShowRestoreException
        {
			// Always enabled; the handler does nothing for a base that has no stored exception.
			get { return true; }
        }

        public void ExecShowRestoreException(RestoreBase restoreBase)
        {
            if (restoreBase.RestoreException == null) return;
            Msg.ShowException(restoreBase.RestoreException, string.Format("Error restore database {0}{1}", restoreBase.BaseName, Environment.NewLine));
        }

		#endregion

		#region Restore...

		// RestoreStart //
		private CancellationTokenSource _restoringStopToken;

        /// <summary>
        /// The finally block always reloads server data, returns to RunPrepare and asks WPF to
        /// requery commands, so the buttons are enabled again whether the restore finished, was
        /// skipped or threw.
        /// </summary>
        private async void OnRestoreStart()
		{
			try
			{
				// Ignores a start request from any page other than RunPrepare, so a second restore
				// cannot begin while one is running.
				if (CurrentPage != ECurrentPage.RunPrepare) return;
				
				CurrentPage               = ECurrentPage.Run;
				_restoringStopToken            = new CancellationTokenSource();
				// Paths are copied onto every base just before restoring, so changes made on
				// AssignXdf after an earlier run are used.
				foreach(var restoreBase in RestoreBases.List)
				{
                    restoreBase.PathLdf         = PathLdf;
                    restoreBase.PathMdf         = PathMdf;
				}
				await RestoreBases.RestoreAsync(_restoringStopToken.Token, ConnectionString, _queryDepot);
			}
			finally
			{
				InstanceInit();
				CurrentPage                = ECurrentPage.RunPrepare;
				_restoringStopToken             = null;
				CommandManager.InvalidateRequerySuggested();
				// Raises a change named BeforeRestoreStart, which is not a property here, as a
				// notification that the page has returned to its state before the restore.
				RaisePropertyChanged("BeforeRestoreStart");
			}
		}

		private void OnRestoreCancel()
		{
		    // Skipping applies only while a restore is running.
		    if (CurrentPage != ECurrentPage.Run) return;
            var res = Msg.QuestGrave("Skip restoring?");
            // A dismissed question gives null and a refusal gives false; both let the restore
            // continue.
            if (res == null) return;
		    if (!(bool)res) return;

            // The page is checked again because the restore may have finished while the question
            // was open, and its finally block would already have returned to RunPrepare.
            if (CurrentPage != ECurrentPage.Run) return;
            var restoringCount = RestoreBases.RestoreSkip();

		    DoEvents();

            // A count of zero means no base was waiting, so the page stays on Run and only a
            // message is shown; otherwise RunCancel disables Next until the finally block resets
            // the page.
            if (restoringCount == 0)
           {
                Msg.ShowInfo("No base(s) in wait state");
            }
            else
            {
                CurrentPage = ECurrentPage.RunCancel;
                CommandManager.InvalidateRequerySuggested();
            }
		}

		#endregion
	}
}
