/*
 * Registers a wizard plugin. When the host asks for steps, it logs the product being installed and
 * returns a fixed two-step sequence.
 */
using System.Collections.Generic;

using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Plugins.SampleWizard
{
    /// <summary>
    /// A minimal example wizard plugin.
    /// </summary>
    [WizardPlugin]
    public sealed class SampleWizardPlugin : IWizardPlugin
    {
        public const string PluginId = "SampleWizard";

        public string Id => PluginId;

        public IReadOnlyList<IWizardStep> CreateSteps(IWizardContext context)
        {
            context.Logger.LogInformation(
                $"Building sample wizard for '{context.ProductName}' {context.ProductVersion}.");

            // The array order is the step order: the welcome step first, then the options step.
            return new IWizardStep[]
            {
                new WelcomeStep(context),
                new OptionsStep()
            };
        }
    }
}
