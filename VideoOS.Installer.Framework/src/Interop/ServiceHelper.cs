/*
 * Checks whether a Windows service is registered by scanning the Services key of the machine hive,
 * local or remote. A subkey name or its DisplayName value matching the given name, ignoring case,
 * counts.
 */
using Microsoft.Win32;

namespace VideoOS.Installer.Framework.Interop;

public static class ServiceHelper
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// True when a Windows service with this service name or display name is registered on the
    /// machine. Other systems have no Windows services.
    /// </summary>
    public static bool ServiceExists(string serviceName, string machineName)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        // An empty name, or this machine's own name in any case, opens the local hive; any other
        // name opens the remote registry, which can throw.
        using var baseKey = string.IsNullOrEmpty(machineName) || machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
            : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName);
        using var services = baseKey.OpenSubKey(ServicesKey);
        if (services == null)
            return false;

        foreach (var name in services.GetSubKeyNames())
        {
            // Each subkey name is a service name; the display name is read only when the key name
            // does not match.
            if (name.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                return true;
            using var service = services.OpenSubKey(name);
            if (service?.GetValue("DisplayName") is string displayName && displayName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
