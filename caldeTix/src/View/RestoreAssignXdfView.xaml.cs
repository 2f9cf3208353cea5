/*
 * Code-behind for a view whose button opens its own context menu just below it on a left click,
 * and collapses that menu on a right-button press so a right click does not show it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using caldeTix.Model;
using caldeTix.ViewModel;
using garmeVex.View.Jam;

// ReSharper disable CSharpWarnings::CS1591

namespace caldeTix.View
{
	public partial class RestoreAssignXdfView 
	{
		public RestoreAssignXdfView()
		{
			InitializeComponent();
		}

        // --

        private void ButtonXdfClick(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            if (b == null) return;
            // The menu is made visible and enabled again here because a right-button press may
            // have collapsed it earlier.
            b.ContextMenu.Visibility       = Visibility.Visible;
            b.ContextMenu.IsEnabled        = true;
            b.ContextMenu.PlacementTarget  = b;
            b.ContextMenu.Placement        = PlacementMode.Bottom;
			b.ContextMenu.IsOpen           = true;
        }

        private void ButtonXdfMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var b = sender as Button;
            if (b != null) b.ContextMenu.Visibility = Visibility.Collapsed;
        }
    }
}
