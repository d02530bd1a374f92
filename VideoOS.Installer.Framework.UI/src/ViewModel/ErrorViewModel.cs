/*
 * View model for the error page: it holds the message to show, and its constructor sets
 * ShowWarning off, hides Back and Next, and leaves only Exit visible and enabled.
 */
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Platform.UI.Controls;


namespace VideoOS.Installer.Framework.UI.ViewModel
{
    public class ErrorViewModel : BaseViewModel
    {
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Every read of this property builds a new warning icon source.
        /// </summary>
        public VideoOSIconSourceBase ErrorMessageIcon => new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.Warn };

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public ErrorViewModel()
        {
            ShowWarning = false;
            NavigationState.CanExit = true;
            NavigationState.IsExitButtonVisible = true;
            NavigationState.IsBackButtonVisible = false;
            NavigationState.IsNextButtonVisible = false;
        }
    }
}
