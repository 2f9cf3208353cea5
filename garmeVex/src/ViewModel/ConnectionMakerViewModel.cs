/*
 * View model of the connection maker window; the window reads nothing of its own from it yet.
 */
using garmeVex.ViewModel.Jam;

namespace garmeVex.ViewModel
{
    public class ConnectionMakerViewModel : BaseViewModel
    {
    }
}
