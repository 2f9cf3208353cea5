/*
 * Keeps a view model's commands with their can-execute and execute handlers. BaseView and
 * UcBaseView add a binding for each to their CommandBindings when the view model becomes their
 * DataContext.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace garmeVex.ViewModel.Jam
{
    public class CommandSink
    {
        private readonly Dictionary<ICommand, Predicate<object>> _canExecute = new Dictionary<ICommand, Predicate<object>>();
        private readonly Dictionary<ICommand, Action<object>> _execute = new Dictionary<ICommand, Action<object>>();

        public IEnumerable<ICommand> Commands
        {
            get { return _execute.Keys; }
        }

        public void RegisterCommand(ICommand command, Predicate<object> canExecute, Action<object> execute)
        {
            _canExecute[command] = canExecute;
            _execute[command] = execute;
        }

        public bool CanExecute(ICommand command, object parameter)
        {
            return _canExecute[command](parameter);
        }

        public void Execute(ICommand command, object parameter)
        {
            _execute[command](parameter);
        }
    }
}
