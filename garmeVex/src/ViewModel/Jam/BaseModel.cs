/*
 * Base of the tool's models: announces a property change by name through INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace garmeVex.ViewModel.Jam
{
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
