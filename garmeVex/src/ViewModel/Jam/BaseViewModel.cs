/*
 * Base of the tool's view models. It holds the CommandSink whose commands BaseView and UcBaseView
 * bind, and sends through the MVVM Light default messenger the notices those views handle: info,
 * error and exception texts as a NotificationMessageObj carrying a NotifyInfoHelper, and close
 * requests as a NotificationMessage. The view model itself is the sender, so only the view whose
 * DataContext it is acts on them.
 */
using System;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;

namespace garmeVex.ViewModel.Jam
{
    public class BaseViewModel : BaseModel
    {
        /// <summary>
        /// The payload of a message notice.
        /// </summary>
        public class NotifyInfoHelper
        {
            public string Text { get; set; }
            public Exception Exception { get; set; }
        }

        public CommandSink CommandSink { get; set; }

        public bool CanTrueCommand
        {
            get { return true; }
        }

        /// <summary>
        /// Lets the dispatcher run what is pending before going on.
        /// </summary>
        public void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
        }

        public void NotifyInfo(string text)
        {
            NotifyMessage("MessageInfo", text, null);
        }

        public void NotifyError(string text)
        {
            NotifyMessage("MessageError", text, null);
        }

        public void NotifyException(Exception ex)
        {
            NotifyMessage("MessageException", string.Empty, ex);
        }

        public void NotifyException(Exception ex, string text)
        {
            NotifyMessage("MessageException", text, ex);
        }

        public void NotifyCloseWindow()
        {
            Messenger.Default.Send(new NotificationMessage(this, "Close"));
        }

        public void NotifyCloseWindowYes()
        {
            Messenger.Default.Send(new NotificationMessage(this, "CloseYes"));
        }

        public void NotifyCloseWindowNo()
        {
            Messenger.Default.Send(new NotificationMessage(this, "CloseNo"));
        }

        private void NotifyMessage(string notification, string text, Exception ex)
        {
            Messenger.Default.Send(new NotificationMessageObj(this, notification, new NotifyInfoHelper { Text = text, Exception = ex }));
        }
    }
}
