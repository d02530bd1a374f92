using System.Globalization;

using VideoOS.Installation.Manager.Plugins.SampleWizard.Properties;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Plugins.SampleWizard
{
    /// <summary>
    /// The first step: greets the user and summarizes what the selection is about to install,
    /// showing the common context members. Validation always succeeds and there is no content
    /// to apply leaving the step.
    /// </summary>
    internal sealed class WelcomeStep : IWizardStep
    {
        private readonly WelcomeView _view;

        public WelcomeStep(IWizardContext context)
        {
            // With no hosts selected a fixed message is shown; otherwise names are joined, e.g.
            // hosts A and B give "Installing on A, B:".
            string targets =
                context.SelectedHosts.Count == 0
                    ? Resources.NoTargetHostsSelected
                    : string.Format(CultureInfo.CurrentCulture, Resources.InstallingOn,
                        string.Join(", ", System.Linq.Enumerable.Select(context.SelectedHosts, h => h.Name)));

            // The view model is an anonymous object; its text is fixed at construction, so later
            // changes to the context do not reach this page.
            _view = new WelcomeView
            {
                DataContext = new
                {
                    Heading = string.Format(CultureInfo.CurrentCulture, Resources.WelcomeHeading, context.ProductName),
                    Description = string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.WelcomeDescription,
                        context.ProductName,
                        context.ProductVersion),
                    Targets = targets
                }
            };
        }

        public string Title => Resources.WelcomeTitle;

        public System.Windows.Controls.UserControl View => _view;

        public void OnEntering(IWizardContext context)
        {
        }

        /// <summary>
        /// There is no input here, so moving on is never blocked.
        /// </summary>
        public WizardStepValidationResult Validate() => WizardStepValidationResult.Success;

        public void OnLeaving(IWizardContext context, WizardStepDirection direction)
        {
        }
    }
}
