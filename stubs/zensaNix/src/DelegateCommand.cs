// Stand-in for the zensaNix toolkit's DelegateCommand (the maker's library, in no part): only the members the files call.
using System;
using System.Windows.Input;

namespace zensaNix
{
    /// <summary>
    /// A command from delegates. CanExecuteChanged is raised by InvalidateCanExecute only, so the
    /// command needs no WPF CommandManager.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// A command that can never execute, for features that are not there.
        /// </summary>
        public static readonly DelegateCommand UnavailableCommand = new DelegateCommand(p => { }, p => false);

        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public DelegateCommand(Action execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
            : this(p => execute(), canExecute == null ? null : new Func<object, bool>(p => canExecute()))
        {
        }

        /// <summary>
        /// A null canExecute means the command can always execute.
        /// </summary>
        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        public void InvalidateCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
