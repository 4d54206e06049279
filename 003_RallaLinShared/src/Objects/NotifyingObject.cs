/*
 * Base class implementing INotifyPropertyChanged, with helpers that raise the event for one or
 * several property names and a setter that raises it only when the value changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RallaLin.Shared.Objects
{
    public class NotifyingObject : INotifyPropertyChanged
    {
        /// <summary>
        /// When true, SetField assigns and notifies even if the new value equals the old one.
        /// </summary>
        public bool AlwaysNotify;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying to a local keeps the null check and the call on the same delegate, even if a
            // handler is removed in between.
            PropertyChangedEventHandler? handler = this.PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(string[] propertyNames)
        {
            PropertyChangedEventHandler? handler = this.PropertyChanged;
            if (handler != null)
            {
                foreach (string propertyName in propertyNames)
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// When AlwaysNotify is off and the value equals the field by
        /// EqualityComparer&lt;T&gt;.Default, returns false and leaves the field untouched.
        /// Otherwise it assigns, notifies and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!AlwaysNotify)
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

    }

}
