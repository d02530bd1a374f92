using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Client.Common
{
    /// <summary>
    /// Represents a single component in the install-progress panel.
    /// </summary>
    internal class ComponentInstallStatusItem : ViewModelBase
    {
        private bool _isInstalling;
        private InstallOutcome _outcome;

        /// <summary>Component display name (e.g. "Smart Client").</summary>
        public string ComponentName { get; set; } = string.Empty;

        /// <summary>True while this component is actively being installed.</summary>
        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                _isInstalling = value;
                NotifyPropertyChanged(nameof(IsInstalling));
            }
        }

        /// <summary>The final outcome of this component's installation.</summary>
        public InstallOutcome Outcome
        {
            get => _outcome;
            set
            {
                _outcome = value;
                NotifyPropertyChanged(nameof(Outcome));
                // The derived flags are computed from Outcome and have no setters of their own, so
                // each one must be raised here or bound views keep showing stale values.
                NotifyPropertyChanged(nameof(IsSuccess));
                NotifyPropertyChanged(nameof(IsError));
                NotifyPropertyChanged(nameof(IsPending));
            }
        }

        /// <summary>True when the component installed successfully.</summary>
        public bool IsSuccess => Outcome == InstallOutcome.Success;

        /// <summary>True when the component installation failed with an error.</summary>
        public bool IsError => Outcome == InstallOutcome.Error;

        /// <summary>True when this component hasn't been processed yet.</summary>
        public bool IsPending => Outcome == InstallOutcome.Pending;
    }
}
