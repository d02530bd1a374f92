/*
 * Reports one host's requirement check: an overall flag, the individual results and an optional
 * error message.
 */
using System.Collections.Generic;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public sealed class WizardHostRequirementsResult
    {
        public string HostName { get; init; } = string.Empty;
        public bool AllSatisfied { get; init; }
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public IReadOnlyList<WizardRequirementResult> Results { get; init; } = [];
        public string? ErrorMessage { get; init; }
    }
}
