/*
 * Collects command-line arguments through chainable Append calls, then joins them with Build.
 */
namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public interface IWizardArgumentsBuilder
    {
        IWizardArgumentsBuilder Append(string argument);
        string Build();
        bool ShareUsageData { get; set; }
    }
}
