/*
 * Wraps an asynchronous delegate in a command that refuses to start again while a previous run is
 * still in progress. Execute sets IsRunning before awaiting and clears it in finally, even when
 * the task throws. Each change of IsRunning raises CanExecuteChanged, so bound controls disable
 * during the run and re-enable afterwards.
 */
using System.Windows.Input;

namespace FiveAvalonia.Mvvm
{
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isRunning;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                if (_isRunning == value)
                {
                    return;
                }

                _isRunning = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The command is disabled while running, and otherwise defers to the optional predicate,
        /// defaulting to enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }

            try
            {
                IsRunning = true;
                // Resuming on the captured context keeps the finally block, and the
                // CanExecuteChanged it raises, on the calling thread.
                await _execute().ConfigureAwait(true);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Call this when the predicate's inputs change; the class raises the event on its own only
        /// when IsRunning flips.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
