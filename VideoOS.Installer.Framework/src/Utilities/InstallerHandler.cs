using System.Text.Json.Serialization;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Serialization;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
/// A product's own deployment step, called by ProductInstaller in each install state.
/// </summary>
[JsonConverter(typeof(InstallerHandlerConverter))]
public abstract class InstallerHandler
{
    public string TypeName => GetType().Name;

    public abstract bool ProcessTask(ProductDefinition productDefinition, string installLocation, InstallState requestedInstallState, DeploymentProgressHandler progressHandler);
}
