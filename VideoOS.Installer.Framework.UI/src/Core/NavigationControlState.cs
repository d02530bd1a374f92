/*
 * Holds the observable state of one page's Exit, Back and Next buttons: whether each is shown,
 * whether it is enabled, and its caption. Each BaseViewModel creates its own instance, so pages
 * can differ in which buttons they show. Each setter raises PropertyChanged only when the value
 * actually differs. NavigationService writes NavigationIndex and hides Back on the first page when
 * it builds indexes.
 */
using VideoOS.Installer.Framework.UI.Properties;

namespace VideoOS.Installer.Framework.UI.Core
{
    public class NavigationControlState : ObservableObject
    {
        /// <summary>
        /// Every action starts enabled until a page clears its flag.
        /// </summary>
        private bool _canExit = true;
        private bool _canMoveBack = true;
        private bool _canMoveNext = true;
        /// <summary>
        /// Left at false, so the Exit button is hidden by default while Back and Next are shown.
        /// </summary>
        private bool _isExitButtonVisible;
        private bool _isBackButtonVisible = true;
        private bool _isNextButtonVisible = true;
        /// <summary>
        /// Captions are read from the resource strings when this instance is constructed. Later
        /// resource changes do not alter an existing page's text unless the setter is used.
        /// </summary>
        private string _buttonCloseText = Properties.Resources.Close;
        private string _buttonPreviousText = Properties.Resources.Previous;
        private string _buttonContinueText = Properties.Resources.Continue;

        public bool IsExitButtonVisible
        {
            get => _isExitButtonVisible;
            set
            {
                if (_isExitButtonVisible != value)
                {
                    _isExitButtonVisible = value;
                    OnPropertyChanged(nameof(IsExitButtonVisible));
                }
            }
        }
        
        public bool IsBackButtonVisible
        {
            get => _isBackButtonVisible;
            set
            {
                if (_isBackButtonVisible != value)
                {
                    _isBackButtonVisible = value;
                    OnPropertyChanged(nameof(IsBackButtonVisible));
                }
            }
        }

        public bool IsNextButtonVisible
        {
            get => _isNextButtonVisible;
            set
            {
                if (_isNextButtonVisible != value)
                {
                    _isNextButtonVisible = value;
                    OnPropertyChanged(nameof(IsNextButtonVisible));
                }
            }
        }

        public bool CanExit
        {
            get => _canExit;
            set
            {
                if (_canExit != value)
                {
                    _canExit = value;
                    OnPropertyChanged(nameof(CanExit));
                }
            }
        }

        public bool CanMoveBack
        {
            get => _canMoveBack;
            set
            {
                if (_canMoveBack != value)
                {
                    _canMoveBack = value;
                    OnPropertyChanged(nameof(CanMoveBack));
                }
            }
        }

        public bool CanMoveNext
        {
            get => _canMoveNext;
            set
            {
                if (_canMoveNext != value)
                {
                    _canMoveNext = value;
                    OnPropertyChanged(nameof(CanMoveNext));
                }
            }
        }

        public string ButtonCloseText
        {
            get => _buttonCloseText;
            set
            {
                if (_buttonCloseText != value)
                {
                    _buttonCloseText = value;
                    OnPropertyChanged(nameof(ButtonCloseText));
                }
            }
        }

        public string ButtonPreviousText
        {
            get => _buttonPreviousText;
            set
            {
                if (_buttonPreviousText != value)
                {
                    _buttonPreviousText = value;
                    OnPropertyChanged(nameof(ButtonPreviousText));
                }
            }
        }
        
        public string ButtonContinueText
        {
            get => _buttonContinueText;
            set
            {
                if (_buttonContinueText != value)
                {
                    _buttonContinueText = value;
                    OnPropertyChanged(nameof(ButtonContinueText));
                }
            }
        }

        /// <summary>
        /// A plain property with no change notification, so bindings are not told when it changes.
        /// BuildIndexes sets it to a 1-based position or, when normalized, to a percentage, such as
        /// 50 for the second of four pages.
        /// </summary>
        public int NavigationIndex { get; set; }
    }
}
