/*
 * Drives a small update panel. Init builds the update model and subscribes to its property
 * changes, and FindUpdate starts the search. Every change of the model's State is turned by
 * FormatUi into a visibility flag for the panel plus visibility flags and texts for three
 * elements. Two routed commands act on the current State: the first starts a download or explains
 * a download failure, and the second shows release notes or install help, or retries a failed
 * download. Init must run before FindUpdate or either command, since all of them read the model it
 * creates.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using garmeVex;
using garmeVex.ViewModel.Jam;
using beldeVia.Model;

namespace beldeVia.ViewModel
{
    /// <summary>
    /// модель представления обновлялки
    /// </summary>
    public class UpdateSimpleViewModel : BaseViewModel
    {
        /// <summary>
        /// Passed unchanged as the delay argument to every TryDownloadAsync call, on both the
        /// download path and the retry path.
        /// </summary>
        private const int DownloadDelay = 2000;
        /// <summary>
        /// Passed as the delay argument of TryFindUpdateAsync in FindUpdate.
        /// </summary>
        private const int FindNewVersionDelay = 2000;

        #region commands

        /// <summary>
        /// Static, so all instances share the command object, while each instance registers its own
        /// handler on its own CommandSink.
        /// </summary>
        public static readonly RoutedCommand Button1CommandCommand = new RoutedCommand();
        /// <summary>
        /// Its handler, ExecButton2CommandCommand, covers the actions whose labels FormatUi places
        /// in TextEl3: notes, install help and retry.
        /// </summary>
        public static readonly RoutedCommand Button2CommandCommand = new RoutedCommand();

        #endregion

        /// <summary>
        /// модель обновления
        /// </summary>
        private Model.Update _update;

        /// <summary>
        /// модель представления обновлялки
        /// </summary>
        public UpdateSimpleViewModel()
        {
            // Both commands use CanTrueCommand as their can-execute test. A command fired in a
            // state that has no action is rejected inside the handler instead, by throwing
            // NotSupportedException and reporting it.
            CommandSink = new CommandSink();
            CommandSink.RegisterCommand(Button1CommandCommand,
                param => CanTrueCommand,
                param => ExecButton1CommandCommand());

            CommandSink.RegisterCommand(Button2CommandCommand,
                param => CanTrueCommand,
                param => ExecButton2CommandCommand());
        }


        #region init model end events

        /// <summary>
        /// Creates the update model that every other member reads. Before this call _update is
        /// null, so FindUpdate would throw and the command handlers would report a
        /// NullReferenceException.
        /// </summary>
        public void Init(AppInfo appInfo, string versionInfoHttpPath)
        {
            _update = new Model.Update(appInfo, versionInfoHttpPath);
            // This subscription is what drives the panel; without it, state changes never reach
            // FormatUi.
            _update.PropertyChanged += _update_PropertyChanged;
        }

        private void _update_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only State changes redraw the panel. FormatUi therefore sees whatever
            // VersionForUpdate and the other model properties hold at the moment State changes.
            if (e.PropertyName == "State")
            {
                FormatUi();
            }
        }

        #endregion

        #region UI field

        public bool IsVisibleControl { get; private set; }
        public bool IsVisibleEl1 { get; private set; }
        public bool IsVisibleEl2 { get; private set; }
        public bool IsVisibleEl3 { get; private set; }

        public string TextEl1 { get; private set; }
        public string TextEl2 { get; private set; }
        public string TextEl3 { get; private set; }

        #endregion

        #region Actions

        public async Task FindUpdate()
        {
            // The panel does not read the result of this await; it changes through the State
            // updates the model raises while the search runs.
            await _update.TryFindUpdateAsync(false, FindNewVersionDelay);
        }

        /// <summary>
        /// button 1
        /// </summary>
        public void ExecButton1CommandCommand()
        {
            // Any exception in the switch ends in the catch and is reported through
            // NotifyException with empty text. This includes the NotSupportedException thrown for
            // states that have no first-button action.
            try
            {
                switch (_update.State)
                {
                    case UpdateState.NotStarted:
                        throw new NotSupportedException();
                    case UpdateState.FindWork:
                        throw new NotSupportedException();
                    case UpdateState.FindError:
                        throw new NotSupportedException();
                    case UpdateState.FindYes:
                    {
                        // The returned task is not awaited, so the handler returns at once and
                        // progress shows only through later State changes.
                        _update.TryDownloadAsync(DownloadDelay);

                        break;
                    }
                    case UpdateState.FindYesStrongly:
                    {
                        _update.TryDownloadAsync(DownloadDelay);

                        break;
                    }
                    case UpdateState.FindNo:
                        throw new NotSupportedException();
                    case UpdateState.DownloadWork:
                        throw new NotSupportedException();
                    case UpdateState.DownloanYes:
                        throw new NotSupportedException();
                    case UpdateState.DownloadError:
                        // With a stored exception, the message puts the source file and the target
                        // path on their own lines: "Error download file", the version's
                        // FullFileName, "to file", then UpdateFile. Without a stored exception, a
                        // generic error is shown.
                        if (_update.LastErrorOnDownload != null)
                            NotifyException(_update.LastErrorOnDownload,
                                string.Format("Error download file{0}{1}{0}to file{0}{2}", Environment.NewLine,
                                    _update.VersionForUpdate.FullFileName,
                                    _update.UpdateFile));
                        else
                            NotifyError("Unknown error download file");

                        break;

                    default:
                        // Reached only for a State value outside the named members, such as an
                        // integer cast to the enum.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                NotifyException(ex, "");
            }
        }

        /// <summary>
        /// button 2
        /// </summary>
        public void ExecButton2CommandCommand()
        {
            try
            {
                switch (_update.State)
                {
                    case UpdateState.NotStarted:
                        throw new NotSupportedException();
                    case UpdateState.FindWork:
                        throw new NotSupportedException();
                    case UpdateState.FindError:
                        throw new NotSupportedException();
                    // Shows VersionForUpdate.Note. FormatUi offers "What's new?" only when that
                    // note is non-empty.
                    case UpdateState.FindYes:
                    {
                        // show what's new
                        NotifyInfo(_update.VersionForUpdate.Note);

                        break;
                    }
                    case UpdateState.FindYesStrongly:
                    {
                        // show what's new
                        NotifyInfo(_update.VersionForUpdate.Note);

                        break;
                    }
                    case UpdateState.FindNo:
                        throw new NotSupportedException();
                    case UpdateState.DownloadWork:
                        throw new NotSupportedException();
                    // Tells the user which application file (AppInfo.FullFileName) to replace with
                    // the one in the downloaded archive (UpdateFile), each on its own line.
                    case UpdateState.DownloanYes:
                    {
                        // show info how to replace file
                        NotifyInfo(string.Format(
                            "Replace app file{0}{1}{0}from archive{0}{2}", Environment.NewLine,
                            _update.AppInfo.FullFileName,
                            _update.UpdateFile));
                        break;
                    }

                    case UpdateState.DownloadError:
                        // Retry starts the same unawaited download that the first button starts in
                        // the find states, so the next State change redraws the panel.
                        _update.TryDownloadAsync(DownloadDelay);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                NotifyException(ex, "");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Maps the model State onto the seven bound properties. Their setters raise nothing, so
        /// the RaisePropertyChanged calls at the end are what update the bindings, and all seven
        /// are raised every time, even when a value did not change. With no model, or in a state
        /// with nothing to show, the whole panel is hidden.
        /// </summary>
        private void FormatUi()
        {
            if (_update != null)
            {
                switch (_update.State)
                {
                    case UpdateState.NotStarted:
                        FormatUiClear();
                        break;

                    case UpdateState.FindWork:
                        {
                            // While the search runs, only the middle text is shown, as a progress
                            // message.
                            IsVisibleControl = true;
                            IsVisibleEl1 = false;
                            IsVisibleEl2 = true;
                            IsVisibleEl3 = false;

                            TextEl1 = string.Empty;
                            TextEl2 = "Find new version...";
                            TextEl3 = string.Empty;
                            break;
                        }

                    case UpdateState.FindError:
                        FormatUiClear();
                        break;

                    case UpdateState.FindYes:
                    {
                        // A found version without version data has no title to show, so the panel
                        // is hidden instead of showing a blank name.
                        if (_update.VersionForUpdate == null ||
                            _update.VersionForUpdate.Version == null)
                        {
                            FormatUiClear();
                        }
                        else
                        {
                            IsVisibleControl = true;
                            IsVisibleEl1 = true;
                            IsVisibleEl2 = true;
                            // The notes link appears only when there is a note. For example, Title
                            // "2.1" with an empty Note gives "new app version 2.1." and no third
                            // element.
                            IsVisibleEl3 = !string.IsNullOrEmpty(_update.VersionForUpdate.Note);

                            TextEl1 = "Download";
                            TextEl2 = string.Format("new app version {0}.", _update.VersionForUpdate.Version.Title);
                            TextEl3 = string.IsNullOrEmpty(_update.VersionForUpdate.Note) ? string.Empty : "What's new?";
                        }
                        break;
                    }

                    case UpdateState.FindYesStrongly:
                        {
                            if (_update.VersionForUpdate == null ||
                                _update.VersionForUpdate.Version == null)
                            {
                                FormatUiClear();
                            }
                            else
                            {
                                IsVisibleControl = true;
                                IsVisibleEl1 = true;
                                IsVisibleEl2 = true;
                                // Here the third element is always hidden, whatever the note
                                // holds; the middle text carries the recommendation.
                                IsVisibleEl3 = false;

                                TextEl1 = "Download";
                                TextEl2 = string.Format("new app version {0} (STRONGLY RECOMMENDED).",
                                    _update.VersionForUpdate.Version.Title);
                                TextEl3 = string.Empty;
                            }
                            break;
                        }



                    case UpdateState.FindNo:
                        FormatUiClear();
                        break;

                    case UpdateState.DownloadWork:
                        {
                            IsVisibleControl = true;
                            IsVisibleEl1 = false;
                            IsVisibleEl2 = true;
                            IsVisibleEl3 = false;

                            TextEl1 = string.Empty;
                            TextEl2 = "Download new version...";
                            TextEl3 = string.Empty;
                            break;
                        }
                    case UpdateState.DownloanYes:
                        {
                            // After a successful download the first element is hidden, so the
                            // "Download" label is no longer offered, and the third element offers
                            // install help.
                            IsVisibleControl = true;
                            IsVisibleEl1 = false;
                            IsVisibleEl2 = true;
                            IsVisibleEl3 = true;

                            TextEl1 = string.Empty;
                            TextEl2 = "Successfully downloaded new version.";
                            TextEl3 = "How to install?";
                            break;
                        }
                    case UpdateState.DownloadError:
                        {
                            // All three elements read together as "Error download new app version,
                            // retry". The first button's handler gives the details and the second
                            // retries.
                            IsVisibleControl = true;
                            IsVisibleEl1 = true;
                            IsVisibleEl2 = true;
                            IsVisibleEl3 = true;

                            TextEl1 = "Error";
                            TextEl2 = "download new app version,";
                            TextEl3 = "retry";
                            break;
                        }
                    default:
                        FormatUiClear();
                        break;
                }
            }
            else
            {
                FormatUiClear();
            }

            RaisePropertyChanged("IsVisibleControl");
            RaisePropertyChanged("IsVisibleEl1");
            RaisePropertyChanged("IsVisibleEl2");
            RaisePropertyChanged("IsVisibleEl3");

            RaisePropertyChanged("TextEl1");
            RaisePropertyChanged("TextEl2");
            RaisePropertyChanged("TextEl3");
        }

        /// <summary>
        /// Hides everything and blanks the texts but raises no notifications; it relies on the
        /// RaisePropertyChanged calls at the end of FormatUi.
        /// </summary>
        private void FormatUiClear()
        {
            IsVisibleControl = false;
            IsVisibleEl1 = false;
            IsVisibleEl2 = false;
            IsVisibleEl3 = false;

            TextEl1 = string.Empty;
            TextEl2 = string.Empty;
            TextEl3 = string.Empty;
        }

        #endregion
    }
}
