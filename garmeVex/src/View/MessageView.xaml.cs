/*
 * Modal message box window. It takes the MessageViewModel as DataContext, so the view model's
 * close notices reach it and its Yes, No and Close commands are bound, and it is sized from the
 * view model's Size.
 */
using garmeVex.View.Jam;
using garmeVex.ViewModel;

namespace garmeVex.View
{
    public partial class MessageView : BaseView
    {
        public MessageView(MessageViewModel message)
        {
            InitializeComponent();

            this.Width = message.Size.Width;
            this.Height = message.Size.Height;
            this.DataContext = message;
        }
    }
}
