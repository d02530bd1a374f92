using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
/// Helper class used for Network info.
/// </summary>
public class NetworkHelper
{
    /// <summary>
    /// Check if to see if IP or HostName is local.
    /// </summary>
    /// <param name="hostname">Hostname or IP string.</param>
    /// <returns>True - if hostname or IP is local.</returns>
    public static bool IsLocalhost(string hostname)
    {
        try
        {
            // Loopback names and addresses are accepted without any DNS lookup; a malformed
            // hostname throws and is logged, giving false.
            var uri = new UriBuilder("http", hostname).Uri;

            if (uri == null)
            {
                return false;
            }

            if (uri.IsLoopback)
            {
                return true;
            }

            string? hostIP = ResolveHostnameToIP(hostname);
            string? localHostname = GetFullMachineName();
            // Both sides are comma-joined IPv4 lists; the host is local if any of its
            // addresses is one of the local addresses.
            string? myIP = ResolveHostnameToIP(localHostname);

            // If both lookups fail, null equals null and the host counts as local.
            if (hostIP == myIP)
            {
                return true;
            }

            if (hostIP == null || myIP == null)
            {
                return false;
            }

            var myIPs = myIP.Split(", ");
            foreach (var ip in hostIP.Split(", "))
            {
                if (Array.IndexOf(myIPs, ip) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }

        return false;
    }

    /// <summary>
    /// Return the fully qualified host name.
    /// </summary>
    /// <returns></returns>
    public static string GetFullMachineName()
    {
        // With no domain, the postfix is a single "." and the name ends with a trailing dot.
        string domainPostfix =
            "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
        var name = Dns.GetHostName();

        if (!name.EndsWith(domainPostfix))
        {
            name = name + domainPostfix;
        }

        return name;
    }
    /// <summary>
    /// Resolve a hostname to its IP address.
    /// </summary>
    /// <param name="hostname">Hostname.</param>
    /// <returns>IP address or null if no IP could be retrieved.</returns>
    public static string? ResolveHostnameToIP(string hostname)
    {
        try
        {
            var ip = Dns.GetHostEntry(hostname);

            var result = string.Empty;

            // An entry whose addresses are all IPv6 returns an empty string here, not null.
            if (ip.AddressList.Length > 0)
            {
                foreach (var ipaddress in ip.AddressList)
                {
                    if (ipaddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (result == string.Empty) //first occasion
                        {
                            result = ipaddress.ToString();
                        }
                        else
                        {
                            result = result + ", " + ipaddress;
                        }
                    }
                }

                return result;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }

        return null;
    }
}
