namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    /// <summary>
    /// Compares one requirement's expected and actual values; a failed requirement is treated as
    /// critical unless IsCritical is set to false.
    /// </summary>
    public sealed class WizardRequirementResult
    {
        public string RequirementName { get; init; } = string.Empty;
        public string? ExpectedValue { get; init; }
        public string? ActualValue { get; init; }
        public bool IsSatisfied { get; init; }
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool IsCritical { get; init; } = true;
        public string? ErrorMessage { get; init; }
    }
}
