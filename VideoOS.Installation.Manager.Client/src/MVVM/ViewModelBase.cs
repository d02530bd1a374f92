using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VideoOS.Installation.Manager.MVVM
{
    /// <summary>
    /// Base of the client's view models: raises PropertyChanged for the named property, or for the
    /// calling property when no name is given.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
