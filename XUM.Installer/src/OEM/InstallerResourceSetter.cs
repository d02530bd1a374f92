/*
 * Fills the shared installer resources with OEM branding strings and with the entry assembly's
 * version, falling back to 1.0.0 when the version is null.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.Utilities;

namespace XUM.Installer.OEM;

public static class InstallerResourceSetter
{
    public static void Set()
    {
        InstallerResources.BrandName = OemResourceManager.GetResource<string>("Brand_Name", false);
        InstallerResources.ProductVersion = ResourceLoader.EntryAssembly.GetName().Version ?? new Version(1, 0, 0);
        InstallerResources.ProductName = OemResourceManager.GetResource<string>("Product_Name", false);
        InstallerResources.CompanyName = OemResourceManager.GetResource<string>("Company_Name_Short", false);
        InstallerResources.UrlInfoAbout = OemResourceManager.GetResource<string>("Vendor_Primary_Url", false);
        InstallerResources.CompanyNameFull = OemResourceManager.GetResource<string>("Company_Name_Long", false);
        // This line reads BrandName, so it must stay after the BrandName assignment, or the
        // description would use the earlier value.
        InstallerResources.ProductDescription = $"Product providing ease of maintenance and deployment of {InstallerResources.BrandName} hotfixes";
    }
}
