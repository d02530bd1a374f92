/*
 * Lets a plugin run system requirement checks on named hosts and then narrow which hosts count as
 * eligible.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public interface IWizardHostServices
    {
        /// <summary>
        /// The version may be null.
        /// </summary>
        Task<IReadOnlyList<WizardHostRequirementsResult>> CheckSystemRequirementsAsync(string componentName, string? version, IReadOnlyList<string> hostNames);
        void SetEligibleHosts(IReadOnlyList<string> eligibleHostNames);
    }
}
