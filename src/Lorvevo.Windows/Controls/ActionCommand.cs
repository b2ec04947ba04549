using System;
using System.Windows.Input;

namespace Lorvevo.Windows.Controls
{
    /// <summary>
    /// Command that hands its parameter, as a T, to an action; it can always run.
    /// </summary>
    public class ActionCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public ActionCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
