/*
 * Hosts the update panel. The constructor creates the view model, makes it the DataContext for
 * bindings, and re-raises each of its property changes from this control under the same name. Init
 * and FindUpdate only forward to the view model, so Init must be called first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using garmeVex;
using beldeVia.ViewModel;

namespace beldeVia.View
{
    public partial class UpdateSimpleView : garmeVex.View.Jam.UcBaseView, INotifyPropertyChanged
    {
        /// <summary>
        /// реализация INotifyPropertyChanged
        /// </summary>
        protected void RaisePropertyChanged(string property)
        {
            // Checks for subscribers before invoking, so raising with none attached does nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// реализация INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        private readonly UpdateSimpleViewModel _viewModel;


        public UpdateSimpleView()
        {
            InitializeComponent();

            _viewModel = new UpdateSimpleViewModel();
            _viewModel.PropertyChanged += ViewModelPropertyChanged;
            DataContext = _viewModel;
        }


        public void Init(AppInfo appInfo, string versionInfoHttpPath)
        {
            _viewModel.Init(appInfo, versionInfoHttpPath);
        }

        /// <summary>
        /// Because this method is async void, callers cannot await the search. It returns at the
        /// first await that does not finish at once, and results appear through the re-raised
        /// property changes.
        /// </summary>
        public async void FindUpdate()
        {
            await _viewModel.FindUpdate();
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            RaisePropertyChanged(propertyChangedEventArgs.PropertyName);
        }
    }
}
