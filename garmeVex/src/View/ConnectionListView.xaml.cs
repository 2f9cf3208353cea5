/*
 * Window that lists connections. It takes the view model as DataContext, so messenger notices sent
 * by that view model reach this window, and it feeds the view model's Connections to the Cnns
 * items control.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using garmeVex.View.Jam;
using garmeVex.ViewModel;
using garmeVex.ViewModel.Jam;

namespace garmeVex.View
{
    /// <summary>
    /// Lógica de interacción para ConnectionListView.xaml
    /// </summary>
    public partial class ConnectionListView : BaseView
    {
        public ConnectionListView(ConnectionListViewModel connection)
        {
            InitializeComponent();

            this.DataContext = connection;
            this.Cnns.ItemsSource = connection.Connections;
        }
    }
}
