/*
 * Lists install, upgrade and uninstall phases, each split into before, main and after steps.
 */
namespace VideoOS.Installer.Framework.Deployment
{
    public enum InstallState
    {
        BeforeInstall,
        Install,
        AfterInstall,
        BeforeUpgrade,
        Upgrade,
        AfterUpgrade,
        BeforeUninstall,
        Uninstall,
        AfterUninstall
    }
}
