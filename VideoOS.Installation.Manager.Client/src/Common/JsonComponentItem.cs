using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.Common;

/// <summary>
/// Base for components driven by plugin and configured via JSON
/// </summary>
public abstract class JsonComponentItem : ComponentItem
{
    /// <summary>
    /// Returns the install arguments collected by the wizard; a false first argument means the
    /// install should not go ahead.
    /// </summary>
    public abstract Task<CanInstallArguments> CanInstallWizardAsync(LocalServiceClient serviceClient);

    protected JsonComponentItem(ProductComponentType componentType) : base(componentType)
    {
    }
}
