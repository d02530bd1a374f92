using System.Windows.Media;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels.Calbevia
{
    /// <summary>
    /// Base class for branded dialog view models.
    /// Provides common dialog infrastructure:
    /// - Window title (OEM branding)
    /// - Window icon (OEM branding)
    /// </summary>
    public abstract class CalbeviaDialogViewModelBase : ViewModelBase
    {
        // Cached window icon - loaded once, shared across all instances
        private static ImageSource _cachedWindowIcon;
        private static readonly object _windowIconLock = new object();

        /// <summary>
        /// Window title - uses OEM branding
        /// </summary>
        public string WindowTitle => string.Format(Properties.Resources.InstallationWizardTitle, OemManager.BrandName);

        /// <summary>
        /// Window icon - uses OEM branding (cached)
        /// </summary>
        public ImageSource WindowIcon
        {
            get
            {
                // Fast path without the lock once the icon is cached; the static field is shared
                // by every dialog, so the bitmap is decoded at most once per process.
                if (_cachedWindowIcon != null)
                    return _cachedWindowIcon;

                lock (_windowIconLock)
                {
                    // Re-checked inside the lock because another thread may have filled the cache
                    // between the first check and acquiring the lock.
                    if (_cachedWindowIcon != null)
                        return _cachedWindowIcon;

                    // A null result is not cached, so a failing load is retried on every later
                    // read.
                    _cachedWindowIcon = OemExtensionsHelper.GetBitmapFromResourceObject(OemManager.ProductIconBase64);
                    return _cachedWindowIcon;
                }
            }
        }

        /// <summary>
        /// Gets or sets the current step index.
        /// Subclasses should set this to control which "step" progress bar segments to display.
        /// Only segments at indices less than WizardStepIndex will be filled.
        /// </summary>
        public int WizardStepIndex { get; protected set; }

        /// <summary>
        /// Wizard progress (0-100) based on the current step index.
        /// </summary>
        public double WizardProgress => WizardTotalSteps > 0 ? (double)WizardStepIndex / WizardTotalSteps * 100 : 0;

        /// <summary>
        /// Boolean segments for WrapPanel ItemsSource binding. True = filled, False = empty.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<bool> ProgressSegments
        {
            get
            {
                // A zero or negative step total yields an empty array instead of a negative array
                // size.
                var total = WizardTotalSteps > 0 ? WizardTotalSteps : 0;
                var result = new bool[total];
                for (int i = 0; i < total; i++)
                    result[i] = i < WizardStepIndex;
                return result;
            }
        }

        /// <summary>
        /// Total number of steps in this dialog. Defaults to 5.
        /// </summary>
        public int WizardTotalSteps { get; protected set; } = 5;
    }
}
