namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    /// <summary>
    /// System requirement descriptor specified by a plugin.
    /// </summary>
    public sealed record WizardSystemRequirement(string Name, string Value);
}
