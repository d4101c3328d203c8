/*
 * Base class for view models that notify bindings of property changes. Set stores a new value and
 * raises PropertyChanged only when the value differs from the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelvaLor.Ui.ViewModels
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Raise([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // object.Equals treats two nulls as equal and compares boxed value types by value, so
            // setting an unchanged value returns false and raises nothing.
            if (Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

    }
}
