using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// Supplies a wizard plugin with the host services it needs: the client's eligible-host set and the
/// system-requirements evaluation, the latter proxied through the existing
/// <see cref="LocalServiceClient"/> connection. The plugin never holds the live connection.
/// </summary>
internal sealed class ClientWizardHostServices : IWizardHostServices
{
    private readonly LocalServiceClient _serviceClient;
    private readonly Action<IReadOnlyList<string>> _applyEligibleHosts;

    public ClientWizardHostServices(LocalServiceClient serviceClient, Action<IReadOnlyList<string>> applyEligibleHosts)
    {
        _serviceClient = serviceClient;
        _applyEligibleHosts = applyEligibleHosts;
    }

    /// <summary>
    /// An exception from the service call propagates to the plugin unchanged; nothing here catches
    /// or retries it.
    /// </summary>
    public async Task<IReadOnlyList<WizardHostRequirementsResult>> CheckSystemRequirementsAsync(
        string componentName, string version, IReadOnlyList<string> hostNames)
    {
        // The hosts are copied to a list because the service client takes a list; the results are
        // then mapped onto SDK types so the plugin never sees the service's own result types.
        var results = await _serviceClient.CheckSystemRequirementsAsync(componentName, version, hostNames.ToList()).ConfigureAwait(false);
        return results.Select(r => new WizardHostRequirementsResult
        {
            HostName = r.HostName,
            AllSatisfied = r.AllSatisfied,
            ErrorMessage = r.ErrorMessage,
            Results = r.Results.Select(x => new WizardRequirementResult
            {
                RequirementName = x.RequirementName,
                ExpectedValue = x.ExpectedValue,
                ActualValue = x.ActualValue,
                IsSatisfied = x.IsSatisfied,
                IsCritical = x.IsCritical,
                ErrorMessage = x.ErrorMessage
            }).ToList()
        }).ToList();
    }

    /// <summary>
    /// The callback supplied by the host decides what the eligible set does; this class only
    /// forwards it unchanged.
    /// </summary>
    public void SetEligibleHosts(IReadOnlyList<string> eligibleHostNames) => _applyEligibleHosts(eligibleHostNames);
}
