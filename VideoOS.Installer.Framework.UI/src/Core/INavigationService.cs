/*
 * Defines the contract view models use to move between wizard pages by type, step forward or back
 * through a navigation graph, show an error page, and learn of each change.
 */
using VideoOS.Installer.Framework.UI.Services;

namespace VideoOS.Installer.Framework.UI.Core
{
    /// <summary>
    /// Abstraction of wizard page navigation used by view models.
    /// </summary>
    public interface INavigationService
    {
        BaseViewModel CurrentViewModel { get; }

        NavigationMap NavigationGraph { get; }

        void NavigateTo<T>() where T : BaseViewModel;

        /// <summary>
        /// The action gets the destination view model after the move, so callers can set values on
        /// it.
        /// </summary>
        void NavigateTo<T>(Action<T> action) where T : BaseViewModel;
        
        void MoveNext();

        void MovePrevious();

        /// <summary>
        /// NavigationService only traces the exception; the error page shows a fixed resource
        /// message.
        /// </summary>
        void NavigateToErrorViewModel(Exception errorDetails);

        event NavigationChangeEventHandler<BaseViewModel> Navigation;
    }
}
