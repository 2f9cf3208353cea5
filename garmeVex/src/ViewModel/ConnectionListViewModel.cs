/*
 * View model of the connection list window: the connection strings it is given.
 */
using System.Collections.Generic;
using garmeVex.ViewModel.Jam;

namespace garmeVex.ViewModel
{
    public class ConnectionListViewModel : BaseViewModel
    {
        public ConnectionListViewModel(IEnumerable<string> connections)
        {
            Connections = new List<string>(connections);
        }

        public List<string> Connections { get; private set; }
    }
}
