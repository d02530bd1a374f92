using System;
using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Client.MVVM
{
    /// <summary>
    /// Manages the state of the overlay that covers the screen when a dialog is opened
    /// </summary>
    public sealed class DialogOverlayState : ViewModelBase
    {
        /// <summary>
        /// Lazy gives one shared instance, created on first access and thread-safe by default.
        /// </summary>
        private static readonly Lazy<DialogOverlayState> _instance = new Lazy<DialogOverlayState>(() => new DialogOverlayState());
        public static DialogOverlayState Instance => _instance.Value;

        private bool _isShown;
        public bool IsShown
        {
            get => _isShown;
            set
            {
                // Raising no event when the value is unchanged avoids redundant binding updates.
                if (_isShown == value)
                    return;
                _isShown = value;
                NotifyPropertyChanged("IsShown");
            }
        }

        /// <summary>
        /// Private so Instance stays the only way to get the state.
        /// </summary>
        private DialogOverlayState()
        {
        }
    }
}
