/*
 * Static helpers for the agent. They check the Windows registry for a pending reboot, build a
 * site-info report of this host and its installed products, launch a process as the current user,
 * and grant read and execute rights on package files inside the packages folder. The site report
 * in GetSiteInfo does not call the registry checks in IsPendingWindowsUpdate; the two are
 * independent.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using VideoOS.Installation.Manager.Agent.ProductDetails;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Oem;

namespace VideoOS.Installation.Manager.Agent;

public static class SystemHelper
{
    /// <summary>
    /// A non-empty list makes GetSiteInfo report PendingReboot, whatever the installed products
    /// are.
    /// </summary>
    internal static List<string> ExpectingRebootFiles = new List<string>();

    [SupportedOSPlatform("windows")]
	public static bool IsPendingWindowsUpdate()
	{
		// Checks run in order and the method returns true at the first sign of a pending reboot;
		// OpenSubKey yields null for a missing key, so absent keys are simply skipped.
		RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
		if (rk != null)
		{
			string[] pendingFileRenameOperations = rk.GetValue("PendingFileRenameOperations") as string[];
			string[] pendingFileRenameOperations2 = rk.GetValue("PendingFileRenameOperations2") as string[];
			// Only renames touching this product's files count: an entry containing "VideoOS", the
			// OEM brand name or the company name, compared without case.
			if (pendingFileRenameOperations != null)
			{
				// Each entry is a full path, so the names are searched for inside every entry.
				if (pendingFileRenameOperations.Any(v => v.Contains("VideoOS", StringComparison.OrdinalIgnoreCase)) ||
					pendingFileRenameOperations.Any(v => v.Contains(OemManager.BrandName, StringComparison.OrdinalIgnoreCase)) ||
					pendingFileRenameOperations.Any(v => v.Contains(OemManager.CompanyName, StringComparison.OrdinalIgnoreCase)))
				{
					return true;
				}
			}

			if (pendingFileRenameOperations2 != null)
            {
                if (pendingFileRenameOperations2.Any(v => v.Contains("VideoOS", StringComparison.OrdinalIgnoreCase)) ||
                    pendingFileRenameOperations2.Any(v => v.Contains(OemManager.BrandName, StringComparison.OrdinalIgnoreCase)) ||
                    pendingFileRenameOperations2.Any(v => v.Contains(OemManager.CompanyName, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
		}

		// Either value existing is enough, whatever its data.
		rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Netlogon");
		if (rk != null)
		{
			object joinDomain = rk.GetValue("JoinDomain");
			object avoidSpnSet = rk.GetValue("AvoidSpnSet");
			if (joinDomain != null || avoidSpnSet != null)
			{
				return true;
			}
		}

		rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
		if (rk != null)
		{
			if (rk.GetValue("DVDRebootSignal") != null)
			{
				return true;
			}
		}
		rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Updates");
		if (rk != null)
		{
			Object updateExeVolatile = rk.GetValue("UpdateExeVolatile");
			// A value that is present and not "0" counts; for example, a DWORD 1 prints "1" and
			// returns true.
			if (updateExeVolatile != null && updateExeVolatile.ToString() != "0")
			{
				return true;
			}
		}

		rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Services\Pending");
		if (rk != null)
		{
			// Any subkey under Pending counts, regardless of its contents.
			if (rk.SubKeyCount > 0)
			{
				return true;
			}
		}

		// For these keys, existence alone is the signal; their values are not read.
		if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") != null
			|| Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\PostRebootReporting") != null
			|| Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") != null
			|| Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootInProgress") != null
			|| Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\PackagesPending") != null
			|| Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ServerManager\CurrentRebootAttempts") != null)
		{
			return true;
		}

		{
			// The ComputerName key holds the name set for after reboot and ActiveComputerName
			// holds the current one; a case-insensitive mismatch means a rename is waiting on a
			// reboot.
			RegistryKey pendingCompNameKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName");
			RegistryKey activeCompNameKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName");
			// If either key or either value is missing, no comparison is made and this check does
			// not report a reboot.
			if (pendingCompNameKey != null && activeCompNameKey != null)
			{
				object pendingComputerName = pendingCompNameKey.GetValue("ComputerName");
				object activeComputerName = activeCompNameKey.GetValue("ComputerName");
				if (pendingComputerName != null && activeComputerName != null &&
				    !string.Equals(pendingComputerName.ToString(), activeComputerName.ToString(),
					    StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}
			}
		}

		return false;
	}

	[SupportedOSPlatform("windows")]
	public static SiteInfoDTO GetSiteInfo (ProductAndPatchDetailsManager productsManager)
	{
		// IpAddresses comes from resolving this machine's own name.
		SiteInfoDTO siteInfo = new SiteInfoDTO
		{
			Hostname = NetworkHelper.MachineName,
			IpAddresses = NetworkHelper.ResolveHostnameToIP(NetworkHelper.MachineName)
		};

		// Otherwise Status keeps whatever SiteInfoDTO defaults to; the registry checks in
		// IsPendingWindowsUpdate are not consulted here.
		if (ExpectingRebootFiles.Count > 0)
		{
			siteInfo.Status = HostStatus.PendingReboot;
		}

		List<ProductComponentDTO> installedProducts = productsManager.LoadInstalledProducts();
		// A null or empty product list returns early, leaving HasInstalledComponents unset and
		// ProductComponents unchanged.
		if (installedProducts == null || installedProducts.Count <= 0)
		{
			return siteInfo;
		}
		siteInfo.HasInstalledComponents = true;

		foreach (var installedProduct in installedProducts)
		{
			siteInfo.ProductComponents.Add(installedProduct);
		}

		return siteInfo;
	}

	public static ProcessResult StartProcessAsCurrentUser(string processCommandLine, string arguments = null, string processWorkingDirectory = null, Process userProcess = null, ILogger<ProcessServices> logger = null)
	{
		// A new ProcessServices is created per call with the optional logger, and its result is
		// passed back as is.
		ProcessServices processServices = new ProcessServices(logger);
		return processServices.StartProcessAsCurrentUser(processCommandLine, arguments, processWorkingDirectory, userProcess);
	}

	public static void ConfigureTaskFilePermissions(string packageFilePath, string packagesFolder, ILogger<ProcessServices> logger) 
	{
		// Full paths resolve relative segments, so "C:\Pkg\..\Windows\a.exe" becomes
		// "C:\Windows\a.exe" before the folder test.
		var packageFullPath = Path.GetFullPath(packageFilePath);

		// Validate that the file is located inside the configured packages folder to prevent traversal/injection
		var packagesFolderFullPath = Path.GetFullPath(packagesFolder);
		// The trailing separator stops sibling folders from matching: folder "C:\Pkg\" gives
		// prefix "C:\Pkg\", which "C:\Pkg2\a.exe" does not start with, while "C:\Pkg\a.exe" does.
		var packagesFolderPrefix = Path.TrimEndingDirectorySeparator(packagesFolderFullPath) + Path.DirectorySeparatorChar;
		// The comparison ignores case, as Windows paths do; a file outside the folder is left
		// untouched and only logged at debug level.
		if (!packageFullPath.StartsWith(packagesFolderPrefix, StringComparison.OrdinalIgnoreCase))
		{
			logger.LogDebug("File '{packageFullPath}' is not in the packages folder '{packagesFolderFullPath}'. Skipping setting permissions.", packageFullPath, packagesFolderFullPath);
			return;
		}

		logger.LogDebug("Setting [Read & Execute] permissions for file '{file}'", packageFullPath);
		WindowsSecurityHelper.SetAccessToFile(packageFullPath, FileSystemRights.ReadAndExecute, null);
	}
}
