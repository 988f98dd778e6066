// Stand-in for MvvmTools.Utility.Bindable: an INotifyPropertyChanged base with SetProperty and no
// public properties (derived classes are XML-serialized).
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MvvmTools.Utility
{
    public abstract class Bindable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Stores and raises PropertyChanged only when the value differs; returns whether it did.</summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
