/*
 * Base class for view models that raise PropertyChanged when a backing field changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FiveAvalonia.Mvvm
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, then assigns and notifies only on a real change. It returns
        /// whether a change happened, so callers can run follow-up work, and the property name
        /// defaults to the calling member.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>
        /// Used for computed properties that have no backing field of their own.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
