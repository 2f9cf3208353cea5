/*
 * Base window for the tool's dialogs. On construction it registers with the MVVM Light default
 * messenger for close notices and for info, warning, error and exception notices, and it acts only
 * on messages whose Sender is its current DataContext. A close notice stores true, false or null
 * in CustomDialogResult and closes the window. ShowModalDialog shows the window modally and
 * returns that value once ShowDialog returns. Message notices are shown through Msg and marked
 * processed. The commands of its DataContext's CommandSink are added to its CommandBindings.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using garmeVex.ViewModel.Jam;

namespace garmeVex.View.Jam
{
    public class BaseView : Window
    {
        /// <summary>
        /// Win32 call that returns the handle of the active window attached to the calling thread.
        /// It is used as the owner when none is given.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        static extern IntPtr GetActiveWindow();

        #region Properties

        /// <summary>
        /// Obtiene el DialogResult de la ventana.
        /// </summary>
        public bool? CustomDialogResult
        {
            // Stays null unless a CloseYes or CloseNo notice arrives, so closing the window any
            // other way reports null.
            get;
            private set;
        }

        #endregion Properties

        #region Constructor

        public BaseView()
        {
            // Registration happens before any DataContext is set. That works because the handlers
            // read DataContext only when a message is delivered.
            MessengerRegisterHelper();
            DataContextChanged += (sender, e) => UcBaseView.BindCommandSink(CommandBindings, e.NewValue);
        }

        #endregion Constructor

        #region Messenger

        /// <summary>
        /// Definir comportamiento para el mensajero.
        /// </summary>
        private void MessengerRegisterHelper()
        {
            MessengerRegisterCloseWindow();
            MessengerRegisterInfo();
        }

        /// <summary>
        /// El cierre de la ventana viene sugerido por el ViewModel.
        /// </summary>
        private void MessengerRegisterCloseWindow()
        {
            // Registered with this window as recipient, so every instance gets its own handler for
            // every NotificationMessage. The Sender check then picks out the ones meant for this
            // window.
            Messenger.Default.Register<NotificationMessage>(this, (nm) =>
            {
                // Reference comparison, so only the view model currently set as DataContext can
                // close this window.
                if (nm.Sender != this.DataContext)
                {
                    return;
                }

                switch (nm.Notification)
                {
                    case "Close":
                        this.CustomDialogResult = null;
                        this.Close();
                        break;
                    case "CloseYes":
                        this.CustomDialogResult = true;
                        this.Close();
                        break;
                    case "CloseNo":
                        this.CustomDialogResult = false;
                        this.Close();
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Procedimientos para atender los eventos Notification del ViewModel.
        /// </summary>
        private void MessengerRegisterInfo()
        {
            // MessageInfo
            Messenger.Default.Register<NotificationMessageObj>(this, (nm) =>
            {
                // All four handlers below receive every NotificationMessageObj, and the
                // Notification string decides which one acts. IsProcessed stops a message that one
                // matching handler has already shown from being shown again by another.
                if (nm.IsProcessed)
                {
                    return;
                }

                if (nm.Notification != "MessageInfo")
                {
                    return;
                }

                if (nm.Sender != this.DataContext)
                {
                    return;
                }

                var info = nm.Obj as BaseViewModel.NotifyInfoHelper;
                if (info != null)
                {
                    Msg.ShowInfo(info.Text);
                    // Marked processed so that any later handler that also matches leaves it
                    // alone.
                    nm.IsProcessed = true;
                    return;
                }
                else
                {
                    // A payload of the wrong type is reported as an exception box, and the message
                    // stays unprocessed.
                    Msg.ShowException(new ArgumentException("BaseView.MessageInfo: invalid type object in NotificationMessageObj"));
                }
            });

            // MessageWarning
            Messenger.Default.Register<NotificationMessageObj>(this, (nm) =>
            {
                if (nm.IsProcessed)
                {
                    return;
                }

                if (nm.Notification != "MessageWarning")
                {
                    return;
                }

                if (nm.Sender != this.DataContext)
                {
                    return;
                }

                var info = nm.Obj as BaseViewModel.NotifyInfoHelper;
                if (info != null)
                {
                    Msg.ShowWarning(info.Text);
                    nm.IsProcessed = true;
                    return;
                }
                else
                {
                    Msg.ShowException(new ArgumentException("BaseView.MessageWarning: invalid type object in NotificationMessageObj"));
                }
            });

            // MessageError
            Messenger.Default.Register<NotificationMessageObj>(this, (nm) =>
            {
                if (nm.IsProcessed)
                {
                    return;
                }

                if (nm.Notification != "MessageError")
                {
                    return;
                }

                if (nm.Sender != this.DataContext)
                {
                    return;
                }

                var info = nm.Obj as BaseViewModel.NotifyInfoHelper;
                if (info != null)
                {
                    Msg.ShowError(info.Text);
                    nm.IsProcessed = true;
                    return;
                }
                else
                {
                    Msg.ShowException(new ArgumentException("BaseView.MessageError: invalid type object in NotificationMessageObj"));
                }
            });

            // MessageException
            Messenger.Default.Register<NotificationMessageObj>(this, (nm) =>
            {
                if (nm.IsProcessed)
                {
                    return;
                }

                if (nm.Notification != "MessageException")
                {
                    return;
                }

                if (nm.Sender != this.DataContext)
                {
                    return;
                }

                var info = nm.Obj as BaseViewModel.NotifyInfoHelper;
                if (info != null)
                {
                    // Exception notices carry both the exception and an explanatory text.
                    Msg.ShowException(info.Exception, info.Text);
                    nm.IsProcessed = true;
                    return;
                }
                else
                {
                    Msg.ShowException(new ArgumentException("BaseView.MessageException: invalid type object in NotificationMessageObj"));
                }
            });
        }

        #endregion Messenger

        /// <summary>
        /// Muestra la ventana modalmente.
        /// </summary>
        /// <param name="owner">Ventana padre, null para buscarla sobre la ventana activa.</param>
        /// <returns>Devuelve el DialogResult de la ventana.</returns>
        public bool? ShowModalDialog(Window owner)
        {
            // With no owner given, the owner is set at the native handle level to the thread's
            // active window, since GetActiveWindow yields only a handle.
            if (owner == null)
            {
                WindowInteropHelper interopHelper = new WindowInteropHelper(this);
                interopHelper.Owner = GetActiveWindow();
            }
            else
            {
                this.Owner = owner;
            }

            // ShowDialog blocks until Close is called, after which CustomDialogResult holds what
            // the close notice set.
            this.ShowDialog();

            return this.CustomDialogResult;
        }

        #region Window

        /// <summary>
        /// Muestra si el control esta en modo de desarrollo en el IDE.
        /// </summary>
        public bool IsInDesignMode
        {
            get
            {
                return System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);
            }
        }

        #endregion
    }
}
