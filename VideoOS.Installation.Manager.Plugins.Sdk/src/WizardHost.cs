namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    /// <summary>
    /// Describes a target host for a wizard.
    /// </summary>
    public sealed record WizardHost(string Name, string IpAddress);
}
