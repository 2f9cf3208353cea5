/*
 * Holds the about box data, which is the application name, author, email and a donation target.
 * Each value is set once in the constructor and announced through RaisePropertyChanged so bindings
 * pick it up. The shared static DonateCommand is routed through a CommandSink to
 * ExecDonateCommand, and it is enabled only while Donation is non-empty.
 */
using System;
using System.Windows;
using System.Windows.Input;
using garmeVex.ViewModel.Jam;

namespace garmeVex.ViewModel
{
    /// <summary>
    /// MessageAbout ViewModel.
    /// </summary>
    internal class MessageAboutViewModel : BaseViewModel
    {
        private string _appName;
        private string _autor;
        private string _email;
        private string _donation;

        public MessageAboutViewModel(string appname, string autor, string email, string donation)
        {
            AppName = appname;
            Autor = autor;
            Email = email;
            Donation = donation;

            CommandSink = new CommandSink();
            // CanDonateCommand reads Donation.Length directly, so Donation must not be null. An
            // empty string disables the command.
            CommandSink.RegisterCommand(DonateCommand, param => CanDonateCommand, param => ExecDonateCommand());
        }

        public string AppName
        {
            get { return _appName; }
            private set
            {
                _appName = value;
                RaisePropertyChanged("AppName");
            }
        }

        public string Autor
        {
            get { return _autor; }
            private set
            {
                _autor = value;
                RaisePropertyChanged("Autor");
            }
        }

        public string Email
        {
            get { return _email; }
            private set
            {
                _email = value;
                RaisePropertyChanged("Email");
            }
        }

        public string Donation
        {
            get { return _donation; }
            private set
            {
                _donation = value;
                RaisePropertyChanged("Donation");
            }
        }

        /// <summary>
        /// Computed on every read and never announced on its own. It stays current only because
        /// Autor and Email are fixed after construction. Example: Autor "A" and Email "e" give "A
        /// &lt;e&gt;".
        /// </summary>
        public string AutorAndEmail { get { return String.Format("{0} <{1}>", Autor, Email); } }
        #region DonateCommand

        public static readonly RoutedCommand DonateCommand = new RoutedCommand();

        public bool CanDonateCommand { get { return Donation.Length > 0; } }

        public void ExecDonateCommand()
        {
            // Process.Start hands the string to the shell, so a web address opens in the default
            // browser.
            System.Diagnostics.Process.Start(Donation);
        }

        #endregion DonateCommand
    }
}
