// Stand-in for the zensaNix toolkit's AsyncDelegateCommand (the maker's library, in no part): only the members the files call.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace zensaNix
{
    /// <summary>
    /// A command whose action returns a task. Unless allowConcurrentExecution is set, it cannot
    /// execute again while its task runs.
    /// </summary>
    public class AsyncDelegateCommand : ICommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;
        private readonly bool allowConcurrentExecution;
        private bool isExecuting;

        public AsyncDelegateCommand(Func<Task> execute, Func<bool> canExecute, bool allowConcurrentExecution)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
            this.allowConcurrentExecution = allowConcurrentExecution;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            if (isExecuting && !allowConcurrentExecution)
                return false;
            return canExecute == null || canExecute();
        }

        public async void Execute(object parameter)
        {
            isExecuting = true;
            InvalidateCanExecute();
            try
            {
                await execute();
            }
            finally
            {
                isExecuting = false;
                InvalidateCanExecute();
            }
        }

        public void InvalidateCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
