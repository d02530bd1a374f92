/*
 * Holds the data a wizard plugin reads: the product, the selected hosts, host services and a
 * logger. Required members must be set in the object initializer. SystemRequirements defaults to
 * an empty list, and every context gets its own fresh argument builder that callers cannot
 * replace.
 */
using System.Collections.Generic;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Client.Plugins
{
    internal sealed class WizardContext : IWizardContext
    {
        public required string ProductName { get; init; }
        public required string ProductVersion { get; init; }
        public string InstalledVersion { get; init; }
        public string EulaContent { get; init; }
        public IReadOnlyList<WizardSystemRequirement> SystemRequirements { get; init; } = System.Array.Empty<WizardSystemRequirement>();
        public required IReadOnlyList<WizardHost> SelectedHosts { get; init; }
        public bool RequiresManagementServer { get; init; }
        public required IWizardHostServices HostServices { get; init; }
        public required IWizardLogger Logger { get; init; }
        public IWizardArgumentsBuilder Arguments { get; } = new WizardArgumentsBuilder();
    }
}
