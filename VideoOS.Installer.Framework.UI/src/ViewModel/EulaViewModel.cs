/*
 * View model for the licence page: the title joins localized text with the company name, and the
 * acceptance flag gates the Next button, which starts disabled because the flag starts false.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Properties;

namespace VideoOS.Installer.Framework.UI.ViewModel
{
    public  class EulaViewModel : BaseViewModel
    {
        private string _eulaTitle =$"{Resources.AcceptThe} {InstallerResources.CompanyName} {Resources.LicenseAgreementLowCase}";
        private bool _isEulaAccepted;

        public bool IsEulaAccepted
        {
            get => _isEulaAccepted;
            set
            {
                if (_isEulaAccepted != value)
                {
                    // Next follows acceptance in both directions: ticking enables it and clearing
                    // disables it again.
                    NavigationState.CanMoveNext = _isEulaAccepted = value;
                    OnPropertyChanged(nameof(IsEulaAccepted));
                }
            }
        }

        public string EulaTitle
        {
            get => _eulaTitle;
            set
            {
                if (_eulaTitle != value)
                {
                    _eulaTitle = value;
                    OnPropertyChanged(nameof(EulaTitle));
                }
            }
        }

        public EulaViewModel()
        {
            NavigationState.CanMoveNext = _isEulaAccepted;
        }

        /// <summary>
        /// Always valid, because the gate is CanMoveNext and not this check.
        /// </summary>
        public override bool IsValid()
        {
            return true;
        }
    }
}
