/*
 * Code-behind that only loads the view's XAML content through InitializeComponent.
 */
using garmeVex.View.Jam;

namespace caldeTix.View
{
	public partial class RestoreRunView 
	{
		public RestoreRunView()
		{
			InitializeComponent();
		}
	}
}
