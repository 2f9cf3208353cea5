/*
 * Base user control for the tool's panels and wizard pages. Like BaseView, it registers with the
 * MVVM Light default messenger and shows through Msg the info, warning, error and exception notices
 * whose Sender is its DataContext, marking them processed; and it binds the commands of its
 * DataContext's CommandSink.
 */
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using garmeVex.ViewModel.Jam;

namespace garmeVex.View.Jam
{
    public class UcBaseView : UserControl
    {
        public UcBaseView()
        {
            DataContextChanged += (sender, e) => BindCommandSink(CommandBindings, e.NewValue);
            Messenger.Default.Register<NotificationMessageObj>(this, OnNotificationMessage);
        }

        /// <summary>
        /// Adds a binding for each command of the view model's CommandSink, so a control bound to
        /// one of its routed commands runs the view model's handlers.
        /// </summary>
        internal static void BindCommandSink(CommandBindingCollection commandBindings, object dataContext)
        {
            var viewModel = dataContext as BaseViewModel;
            if (viewModel == null || viewModel.CommandSink == null)
            {
                return;
            }

            var sink = viewModel.CommandSink;
            foreach (var command in sink.Commands)
            {
                var cmd = command;
                commandBindings.Add(new CommandBinding(cmd,
                    (sender, e) => sink.Execute(cmd, e.Parameter),
                    (sender, e) => e.CanExecute = sink.CanExecute(cmd, e.Parameter)));
            }
        }

        private void OnNotificationMessage(NotificationMessageObj nm)
        {
            if (nm.IsProcessed || nm.Sender != this.DataContext)
            {
                return;
            }

            var info = nm.Obj as BaseViewModel.NotifyInfoHelper;
            if (info == null)
            {
                return;
            }

            switch (nm.Notification)
            {
                case "MessageInfo":
                    Msg.ShowInfo(info.Text);
                    break;
                case "MessageWarning":
                    Msg.ShowWarning(info.Text);
                    break;
                case "MessageError":
                    Msg.ShowError(info.Text);
                    break;
                case "MessageException":
                    Msg.ShowException(info.Exception, info.Text);
                    break;
                default:
                    return;
            }

            nm.IsProcessed = true;
        }
    }
}
