/*
 * Base for installer pages. It holds a title, a subtitle and a warning flag that notify bindings
 * only when their values change, plus the page's own navigation button state. NavigationService
 * calls IsValid before leaving a page and OnNavigatedTo after arriving. By default every page is
 * valid and the navigation hooks do nothing.
 */
using VideoOS.Installer.Framework.UI.ViewModel;

namespace VideoOS.Installer.Framework.UI.Core
{
    public abstract class BaseViewModel : ObservableObject
    {
        private string _viewSubTitle = string.Empty;
        private string _viewTitle;
        private bool _showWarning = true;
        public NavigationControlState NavigationState { get; set; }

        public string ViewTitle 
        {
            get => _viewTitle;
            set
            {
                if (_viewTitle != value)
                {
                    _viewTitle = value;
                    OnPropertyChanged(nameof(ViewTitle));
                }
            }
        }

        public string ViewSubTitle 
        {
            get => _viewSubTitle;
            set
            {
                if (_viewSubTitle != value)
                {
                    _viewSubTitle = value;
                    OnPropertyChanged(nameof(ViewSubTitle));
                }
            }
        }

        public bool ShowWarning
        {
            get => _showWarning;
            set {
                if(_showWarning != value)
                {
                    _showWarning = value;
                    OnPropertyChanged(nameof(ShowWarning));
                }
            }


        }
        
        public BaseViewModel()
        {
            // The default title is the runtime type name, so a subclass named PageA shows "PageA"
            // until it sets its own title.
            _viewTitle = GetType().Name;
            NavigationState = new NavigationControlState();
        }

        /// <summary>
        /// Runs after this page becomes current and before the Navigation event fires. If it
        /// throws, the flow goes to the error page.
        /// </summary>
        public virtual void OnNavigatedTo()
        {
        }

        public virtual bool IsValid()
        {
            return true;
        }

        public virtual bool CanNavigateTo()
        {
            return true;
        }


    }
}
