/*
 * Window for making a connection, whose height follows the MoreOptions expander: 230 when
 * collapsed and 370 when expanded.
 */
using System.Windows;
using System.Windows.Controls;
using garmeVex.View.Jam;
using garmeVex.ViewModel;

namespace garmeVex.View
{
    /// <summary>
    /// Lógica de interacción para ConnectionMakerView.xaml
    /// </summary>
    public partial class ConnectionMakerView : BaseView
    {
        public ConnectionMakerView(ConnectionMakerViewModel connection)
        {
            InitializeComponent();

            // Called directly so the window starts at the collapsed height. The handler ignores
            // its arguments, so null is fine.
            OnCollapsedMoreOptions(this, null);
            this.DataContext = connection;
        }

        #region Vista

        private void OnCollapsedMoreOptions(object sender, RoutedEventArgs routedEventArgs)
        {
            this.Height = 230.0;
        }

        private void OnExpandedMoreOptions(object sender, RoutedEventArgs routedEventArgs)
        {
            this.Height = 370.0;
        }

        #endregion
    }
}
