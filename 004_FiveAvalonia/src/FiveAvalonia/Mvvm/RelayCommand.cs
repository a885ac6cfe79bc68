/*
 * Synchronous command that wraps an action and an optional enable predicate.
 */
using System.Windows.Input;

namespace FiveAvalonia.Mvvm
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// Without a predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        /// <summary>
        /// Execute runs the action without consulting CanExecute.
        /// </summary>
        public void Execute(object? parameter) => _execute();

        /// <summary>
        /// Nothing raises CanExecuteChanged automatically, so owners must call this whenever the
        /// predicate's result may have changed.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
