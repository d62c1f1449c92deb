// Stand-in for the zensaNix toolkit's ViewModelBase (the maker's library, in no part): only the members the files call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zensaNix
{
    /// <summary>
    /// Base of the view models: property change notification without any WPF type.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertiesChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
                OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the field; returns
        /// whether it did.
        /// </summary>
        protected bool SetPropertyValue<T>(T value, ref T field, [CallerMemberName] string propertyName = null)
        {
            return SetPropertyValue(value, ref field, new[] { propertyName });
        }

        /// <summary>
        /// Like the single-name form, raising PropertyChanged for every name given (the property and
        /// those that depend on it).
        /// </summary>
        protected bool SetPropertyValue<T>(T value, ref T field, params string[] propertyNames)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertiesChanged(propertyNames);
            return true;
        }

        protected void RaiseEvent(EventHandler handler)
        {
            handler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the event on a pool thread, so the caller does not wait for the handlers.
        /// </summary>
        protected void RaiseEventAsync(EventHandler handler)
        {
            if (handler != null)
                System.Threading.ThreadPool.QueueUserWorkItem(state => handler(this, EventArgs.Empty));
        }
    }
}
