/*
 * Gives the wizard's steps the product details, selected hosts, system requirements and EULA text,
 * plus the shared host services, argument builder and logger they use while the wizard runs.
 */
using System.Collections.Generic;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public interface IWizardContext
    {
        string ProductName { get; }
        string ProductVersion { get; }
        string InstalledVersion { get; }
        string EulaContent { get; }
        IReadOnlyList<WizardHost> SelectedHosts { get; }
        IReadOnlyList<WizardSystemRequirement> SystemRequirements { get; }
        bool RequiresManagementServer { get; }
        IWizardHostServices HostServices { get; }
        IWizardArgumentsBuilder Arguments { get; }
        IWizardLogger Logger { get; }

    }
}
