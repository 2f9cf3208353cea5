/*
 * A notification that carries an object for its handlers, and a flag the first handler that shows
 * it sets, so no other handler shows it again.
 */
using GalaSoft.MvvmLight.Messaging;

namespace garmeVex.ViewModel.Jam
{
    public class NotificationMessageObj : NotificationMessage
    {
        public NotificationMessageObj(object sender, string notification, object obj)
            : base(sender, notification)
        {
            Obj = obj;
        }

        public object Obj { get; private set; }

        public bool IsProcessed { get; set; }
    }
}
