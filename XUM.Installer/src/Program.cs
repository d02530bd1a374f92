using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Utilities;
using XUM.Installer.OEM;

namespace XUM.Installer;

/// <summary>
/// The installer's start: the framework's Startup routes to the console runner or to the UI.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var startup = Singleton<Startup>.Instance;
        ResourceLoader.Initialize();
        InstallerResourceSetter.Set();
        startup.Initialize(args, InstallerResources.BrandName, $"{InstallerResources.ProductName} Installer", isInBuilderMode: false);
        // The UI boot lives in its own class, so the console path loads no WPF type.
        startup.Configure(UiBoot.Run);
        startup.HandleStartup(args);
        return (int)startup.ExitCode;
    }
}
