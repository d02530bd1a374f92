/*
 * Installs desktop error handling on the shared Startup instance and initializes it before
 * base.OnStartup raises the Startup event.
 */
using System.Windows;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.Core
{
    public class MainApplication : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Singleton<Startup>.Instance.ErrorHandling = new DesktopErrorHandling();
            Singleton<Startup>.Instance.ErrorHandling.Initialize();

            base.OnStartup(e);
        }
    }
}
