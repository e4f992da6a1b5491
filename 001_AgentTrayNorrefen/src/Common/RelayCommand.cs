using System;
using System.Windows.Input;

namespace AgentTrayNorrefen.Common
{
    /// <summary>
    /// A command that relays its work to the delegates it is given
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        /// <summary>
        /// Creates a command
        /// </summary>
        /// <param name="execute">The work to do</param>
        /// <param name="canExecute">Whether the work can be done, can be null</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Raised when WPF asks the commands to check again whether they can run
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Whether the command can run
        /// </summary>
        /// <param name="parameter">The command parameter</param>
        /// <returns>True when it can run</returns>
        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        /// <summary>
        /// Runs the command
        /// </summary>
        /// <param name="parameter">The command parameter</param>
        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
