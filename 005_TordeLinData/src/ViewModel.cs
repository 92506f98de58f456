using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TordeLin
{
    /// <summary>
    /// Base for the bindable models: raises PropertyChanged when a value really changes.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises the change; returns false, raising nothing, when the value
        /// is the same.
        /// </summary>
        protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }
        /// <summary>
        /// Stores the value and raises a change for each of the given names, which include the
        /// property itself.
        /// </summary>
        protected bool SetValueWithDependents<T>(ref T field, T value, params string[] propertyNames)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            foreach (var name in propertyNames)
                this.OnPropertyChanged(name);
            return true;
        }
        protected void OnPropertyChanged(string propertyName) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
