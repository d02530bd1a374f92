/*
 * Lists the installer framework's command values, numbered from zero, with Invalid and Build set
 * apart as negatives.
 */
namespace VideoOS.Installer.Framework
{
    public enum Commands
    {
        Help,
        Quiet,
        UI,
        ShowConsole,
        List,
        Deployed,
        Install,
        Uninstall,
        ExportOptions,
        EncryptOptions,
        DeploymentFile,
        Requirements,
        DebugMode,
        CertificateMode,
        ShowCertificates,
        Invalid = -1,
        Build = -2
    }
}
