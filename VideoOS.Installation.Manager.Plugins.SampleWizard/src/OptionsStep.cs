/*
 * Collects an install folder and a usage-data choice and hands them to the installer. OptionsStep
 * binds its panel to one OptionsViewModel, and the view model's setters raise PropertyChanged only
 * when a value changes. Validate rejects a blank folder. Moving forward, OnLeaving turns the
 * folder into a quoted /INSTALLFOLDER argument and copies the usage flag.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using VideoOS.Installation.Manager.Plugins.SampleWizard.Properties;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Plugins.SampleWizard
{
    /// <summary>
    /// A step with input state. When moving forward, OnLeaving copies the collected values
    /// onto the installer arguments.
    /// </summary>
    internal sealed class OptionsStep : IWizardStep
    {
        /// <summary>
        /// The panel (as its DataContext), Validate and OnLeaving all share one view model, so what
        /// the user edits is what gets checked and emitted.
        /// </summary>
        private readonly OptionsPanel _view;
        private readonly OptionsViewModel _viewModel = new OptionsViewModel();

        public OptionsStep()
        {
            _view = new OptionsPanel
            {
                DataContext = _viewModel
            };
        }

        public string Title => Resources.OptionsTitle;

        public System.Windows.Controls.UserControl View => _view;

        public void OnEntering(IWizardContext context)
        {
        }

        public WizardStepValidationResult Validate()
        {
            // Whitespace-only input such as "   " fails too, and a null folder is caught here as
            // well, which Trim in OnLeaving would not accept.
            if (string.IsNullOrWhiteSpace(_viewModel.InstallFolder))
            {
                return WizardStepValidationResult.Failure(Resources.InstallFolderRequired);
            }

            return WizardStepValidationResult.Success;
        }

        public void OnLeaving(IWizardContext context, WizardStepDirection direction)
        {
            // Any other direction returns before writing, so the arguments change only when the
            // user moves forward.
            if (direction != WizardStepDirection.Forward)
            {
                return;
            }

            // Double quotes are stripped so the folder cannot close the quoted value early; e.g. "
            // C:\A"b " becomes /INSTALLFOLDER="C:\Ab". Trailing backslashes are doubled so they
            // cannot escape the closing quote.
            string folder = Regex.Replace(_viewModel.InstallFolder.Trim().Replace("\"", string.Empty), @"(\\+)$", "$1$1");
            // For a folder entered as C:\Dir\, this appends /INSTALLFOLDER="C:\Dir\\".
            context.Arguments.Append($"/INSTALLFOLDER=\"{folder}\"");
            context.Arguments.ShareUsageData = _viewModel.ShareUsageData;
        }
    }

    internal sealed class OptionsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These are the values the panel shows at first: a preset folder, with usage sharing
        /// switched on.
        /// </summary>
        private string _installFolder = @"C:\Program Files\SampleProduct";
        private bool _shareUsageData = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Heading => Resources.InstallationOptionsHeading;

        public string InstallFolderLabel => Resources.InstallFolderLabel;

        public string ShareUsageDataLabel => Resources.ShareUsageDataLabel;

        public string InstallFolder
        {
            get => _installFolder;

            set
            {
                // Equal values return early, so no PropertyChanged event fires for them.
                if (_installFolder == value)
                {
                    return;
                }

                _installFolder = value;
                OnPropertyChanged();
            }
        }

        public bool ShareUsageData
        {
            get => _shareUsageData;

            set
            {
                if (_shareUsageData == value)
                {
                    return;
                }

                _shareUsageData = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so InstallFolder raises the event
        /// for "InstallFolder". The null-conditional skips the call when nothing is subscribed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
