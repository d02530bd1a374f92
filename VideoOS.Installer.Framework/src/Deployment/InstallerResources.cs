/*
 * Holds shared, settable product, brand and company values; ConfigurationHelper composes its
 * default InstallLocation from CompanyName, BrandName and ProductName, so set these before
 * constructing it.
 */
namespace VideoOS.Installer.Framework.Deployment;

public static class InstallerResources
{
    public static string ProductName { get; set; }

    public static Version ProductVersion { get; set; }

    public static string ProductDescription { get; set; }

    public static string BrandName { get; set; }

    public static string CompanyName { get; set; }

    public static object CompanyNameFull { get; set; }

    public static object UrlInfoAbout { get; set; }
}
