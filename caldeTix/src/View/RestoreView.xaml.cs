/*
 * Hosts the restore wizard. It builds one view model and four page views that share it as their
 * data context. When the view model reports a change named CurrentPage or Init, it puts the
 * matching page into the Place panel. Every view model change notification is also raised again
 * from this view under the same name. Setting ConnectionString hands the value to the view model's
 * Init.
 */
using System;
using caldeTix.ViewModel;

namespace caldeTix.View
{
   /// <summary>
   ///     Interaction logic for RestoreView.xaml
   /// </summary>
   public partial class RestoreView : System.ComponentModel.INotifyPropertyChanged
   {
      #region Private Fields

      /// <summary>
      /// Created in the constructor and used as the DataContext of this view and of every page, so
      /// all pages read and change the same state.
      /// </summary>
      private readonly RestoreViewModel                   _viewModel;
      /// <summary>
      /// The page views are built once and reused; switching pages only removes and re-adds them,
      /// so their controls keep their state between visits.
      /// </summary>
      private readonly RestoreLocateFilesView             _restoreLocateFilesView;
      private readonly RestoreLocateFilesManualView       _restoreLocateFilesManualView;
      private readonly RestoreAssignXdfView               _restoreAssignXdfView;
      private readonly RestoreRunView                     _restoreRunView;

      #endregion Private Fields

      #region INotifyPropertyChanged

      public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

      protected void RaisePropertyChanged(string property)
      {
         PropertyChanged?.Invoke(this, new(property));
      }

      #endregion INotifyPropertyChanged

      #region Public Constructors

      public RestoreView()
      {
         InitializeComponent();

         _viewModel = new();
         _viewModel.PropertyChanged += ViewModelPropertyChanged;

         DataContext = _viewModel;

         // Fls here and RestoreInfo on the run page both use RestoreBases.List, so the run page
         // shows the same database entries that were located.
         _restoreLocateFilesView = new()
         {
            DataContext = DataContext,
            Fls = { ItemsSource = _viewModel.RestoreBases.List },
         };

         _restoreLocateFilesManualView = new()
         {
            DataContext = DataContext,
         };

         _restoreAssignXdfView = new()
         {
            DataContext         = DataContext,
            ButtonPathMdf       = { ItemsSource = _viewModel.RestorePaths.PathDatas },
            ButtonPathLdf       = { ItemsSource = _viewModel.RestorePaths.PathLogs },
         };

         _restoreRunView = new()
         {
            DataContext         = DataContext,
            RestoreInfo         = { ItemsSource = _viewModel.RestoreBases.List },
         };
      }

      private void ViewModelPropertyChanged(object? sender,
                                            System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
      {
         // The null-forgiving operator passes a null name on unchanged; by convention a null name
         // means every property changed.
         RaisePropertyChanged(propertyChangedEventArgs.PropertyName!);

         if (propertyChangedEventArgs.PropertyName is nameof(RestoreViewModel.CurrentPage) or
                                                      nameof(RestoreViewModel.Init))
         {
            // Clearing first keeps exactly one page in the panel, even when the same page is added
            // again.
            Place.Children.Clear();
            switch (_viewModel.CurrentPage)
            {
               case RestoreViewModel.ECurrentPage.LocateFilesList:
                  Place.Children.Add(_restoreLocateFilesView);
                  break;

               case RestoreViewModel.ECurrentPage.LocateFilesManual:
                  Place.Children.Add(_restoreLocateFilesManualView);
                  break;

               case RestoreViewModel.ECurrentPage.AssignXdf:
                  Place.Children.Add(_restoreAssignXdfView);
                  break;

               // All three run states show the same page.
               case RestoreViewModel.ECurrentPage.RunPrepare:
               case RestoreViewModel.ECurrentPage.Run:
               case RestoreViewModel.ECurrentPage.RunCancel:
                  Place.Children.Add(_restoreRunView);
                  break;

               default:
                  // Any CurrentPage value without a case ends here, so each new page value needs
                  // its own case above.
                  throw new ArgumentOutOfRangeException();
            }
         }
      }

      #endregion Public Constructors

      #region Public Properties

      public string ConnectionString
      {
         get => _viewModel.ConnectionString;
         // The setter keeps no copy of its own; the getter reads the value back from the view
         // model.
         set => _viewModel.Init(value);
      }

      public string ConnectionServerName => _viewModel.ConnectionServerName;

      public bool AllowClose => !_viewModel.IsBizy;
        
      public RestoreViewModel ViewModel => _viewModel;

      #endregion Public Properties
   }
}
