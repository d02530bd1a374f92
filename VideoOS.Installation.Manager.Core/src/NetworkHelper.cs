using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.CommonUtils;
using Microsoft.Extensions.Logging;


namespace VideoOS.Installation.Manager.Core
{
    public class NetworkHelper
    {
        /// <summary>
        /// Recomputed on every read, so a change of host name or domain shows up without a restart.
        /// </summary>
        public static string MachineName => GetFullMachineName();

        public static string ResolveHostnameToIP(string hostname)
        {
            try
            {
                var host = Dns.GetHostEntry(hostname);
                string ipAdressToLookUp = string.Empty;
                if (host.AddressList.Length > 0)
                {
                    foreach (var ip in host.AddressList)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (ipAdressToLookUp == string.Empty)
                            {
                                ipAdressToLookUp = ip.ToString();
                            }
                            else
                            {
                                ipAdressToLookUp += ", " + ip;
                            }
                        }
                    }
                    return ipAdressToLookUp;
                }
                else
                {
                    return hostname;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return hostname;
            }
        }

        /// <summary>
        /// Only SocketException falls back to the input; other exceptions from the lookup reach the
        /// caller.
        /// </summary>
        public static string GetHostName(string hostOrIp)
        {
            // Names pass through unchanged; only IP literals get a reverse lookup.
            if (!IPAddress.TryParse(hostOrIp, out _))
            {
                return hostOrIp;
            }
            try
            {
                return Dns.GetHostEntry(hostOrIp).HostName;
            }
            catch (SocketException ex)
            {
                Trace.WriteLine("GetHostName failed for " + hostOrIp + ": " + ex.Message);
                return hostOrIp;
            }
        }

        private static string GetFullMachineName()
        {
            // A null domain is treated as empty, which leaves the bare host name unchanged.
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName ?? "";
            var name = Dns.GetHostName();
            // Appends the DNS domain unless the name already ends with it, e.g. "srv01" plus
            // "corp.local" becomes "srv01.corp.local".
            if (!name.EndsWith(domainName) && !string.IsNullOrEmpty(domainName))
            {
                name = name + "." + domainName;
            }

            return name;
        }

        public static bool IsLocalhost(string hostname)
        {
            if (hostname != null)
            {
                // Uri.IsLoopback accepts "localhost", 127.x.x.x and ::1 without any DNS lookup.
                var uri = new UriBuilder("http", hostname).Uri;
                if (uri != null)
                {
                    if (uri.IsLoopback)
                    {
                        return true;
                    }
                    // A local non-loopback name is recognised when any address of its resolved
                    // IPv4 list is one of the machine's.
                    string hostAddresses = ResolveHostnameToIP(hostname);
                    string machineAddresses = ResolveHostnameToIP(GetFullMachineName());
                    if (hostAddresses == machineAddresses || hostAddresses.Split(", ").Intersect(machineAddresses.Split(", ")).Any())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns as soon as a candidate's details report Connected, or when a redirected post
        /// gets OK. Otherwise it returns the details of the last candidate tried, with its status
        /// and error. Candidates are tried one at a time, in list order.
        /// </summary>
        public static async Task<ConnectionDetails?> GetConnectionDetailsRecord(string address, string username, SecureString password, int port, LoginType loginType,
                                                                               ILogger logger,
                                                                               Func<ManualResetEvent, X509Certificate2, bool>? uiValidationCallback = null,
                                                                               Func<bool>? timeoutAction = null)
        {
            ConnectionDetails? connectionAddress = null;

            // The address as given is always tried first; the host name and resolved addresses
            // follow it.
            var addresses = new System.Collections.Generic.List<string> { address };

            // Get Host name and Ip4 address if available
            var hostname = GetHostName(address);
            if (!string.IsNullOrEmpty(hostname) && !addresses.Contains(hostname))
            {
                addresses.Add(hostname);
            }

            // Resolution runs only for names, because an IP literal would just resolve to itself.
            if (!IPAddress.TryParse(address, out _))    // Only resolve if address has not been supplied as Ip address
            {
                // Split on "," with trimming turns the joined IPv4 list back into separate
                // entries. An empty resolution adds an empty string candidate, and duplicates of
                // existing entries are not filtered.
                addresses.AddRange(ResolveHostnameToIP(address).Split(",", StringSplitOptions.TrimEntries).ToList());
            }

            // "localhost" goes last, so the external names and addresses are tried before
            // loopback.
            if (IsLocalhost(address) && !addresses.Contains("localhost"))
            {
                addresses.Add("localhost");
            }

            string lastError = string.Empty;    // debug info

            string domain = string.Empty;
            string userName = username;
            // ParseUsernameDomain throws on a null or empty user name. This call sits outside the
            // try, so the exception reaches the caller, but only for Windows authentication.
            if (loginType == LoginType.WindowsAuthentication)
            {
                // Split DOMAIN\user into domain and user name
                var parsedUsernameAndDomain = ParseUsernameDomain(username);
                domain = parsedUsernameAndDomain[0];
                userName = parsedUsernameAndDomain[1];
            }
            try
            {
                lastError = string.Empty;
                // The list starts with the given address, so the first iteration always has a
                // candidate. Each pass removes the front candidate, and the loop ends when the
                // list is empty.
                do
                {
                    var lookupAddress = addresses.ElementAt(0);
                    addresses.RemoveAt(0);

                    // Unused marks an attempt that produced no response yet, so Connected stays
                    // false until a real status arrives.
                    connectionAddress = new ConnectionDetails(lookupAddress, port, statusCode: System.Net.HttpStatusCode.Unused);
                    using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                    {
                        httpClientHandler.AllowAutoRedirect = true;
                        
                        // Always https on the caller's port. A server that redirects is handled
                        // further down through AllowAutoRedirect.
                        UriBuilder uriBuilder = new UriBuilder("https", lookupAddress, port, "/login/token");

                        if (loginType == LoginType.WindowsAuthentication)
                        {
                            // The Negotiate credentials are registered for this exact URI only, so
                            // they are not offered to other hosts.
                            var credentials = new NetworkCredential(userName, password, domain);
                            var credentialCache = new CredentialCache()
                            {
                                {uriBuilder.Uri, "Negotiate", credentials }
                            };
                            httpClientHandler.Credentials = credentialCache;
                        }
                        else
                        {
                            // CurrentWindowsUser custom login nodes bypasses the username password check in the StandardAuthenticator.
                            httpClientHandler.UseDefaultCredentials = true;
                        }

                        // Certificate prompts go through uiValidationCallback, tying TLS trust to
                        // the cached approvals.
                        using var httpClient = new CustomHttpClient(uiValidationCallback, httpClientHandler, true);
                        // Using CustmomHttpClient for customized TLS verification
                        try
                        {
                            var uriAddress = uriBuilder.ToString();
                            logger.LogInformation("Post request to '{uriAddress}'", uriAddress);

                            lastError = string.Empty;

                            // HttpContent not used in this case. valid URL ensures probable HttpStatus feedback 
                            using var response = await httpClient.PostAsync(uriAddress, null);

                            logger.LogInformation("Response status code '{statusCode}'", response.StatusCode);
                            
                            // After automatic redirects, RequestMessage holds the final request,
                            // so its URI and scheme can differ from uriAddress.
                            var uri = response.RequestMessage!.RequestUri;

                            connectionAddress.HttpStatusCode = response.StatusCode;
                            connectionAddress.Scheme = uri!.Scheme;
                            connectionAddress.ConnectionError = response.ReasonPhrase;
                            
                            // Secondary request required if protocol changed when requesting
                            if (!string.Equals(uriAddress, response.RequestMessage!.RequestUri!.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                // Only an OK on this second post returns early. Any other status
                                // falls through to the Connected check, which uses the values
                                // recorded from the first response.
                                var redirectedResponse = await httpClient.PostAsync(response.RequestMessage!.RequestUri, null);

                                if (redirectedResponse != null && redirectedResponse.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    connectionAddress.HttpStatusCode = redirectedResponse.StatusCode;
                                    connectionAddress.Scheme = response.RequestMessage!.RequestUri!.Scheme;

                                    return connectionAddress;
                                }
                            }

                            // The candidate has a real status by now; when that does not count as
                            // connected, the loop moves on to the next candidate.
                            if (connectionAddress.Connected)
                            {
                                logger.LogInformation("Connected with address '{lookupAddress}'", lookupAddress);
                                return connectionAddress;
                            }
                        }
                        catch (TaskCanceledException e)
                        {
                            // HttpClient reports its timeout as a TaskCanceledException. The inner
                            // exception, when present, carries the underlying cause.
                            lastError = e.InnerException?.Message + " " + e.Message;
                            // Status 422 marks a timeout or cancellation, keeping it apart from
                            // the 500 that is set for other exceptions below.
                            connectionAddress.HttpStatusCode = HttpStatusCode.UnprocessableEntity;
                            Trace.WriteLine(e.ToString());
                            logger.LogWarning("Task canceled exception '{message}'", e.Message);
                            if (e.InnerException != null)
                            {
                                logger.LogWarning("Inner exception '{message}'", e.InnerException.Message);
                            }
                            // The timeout callback can stop trying further addresses; without it
                            // the loop continues with the next one.
                            if (timeoutAction?.Invoke() == true) break;
                        }
                        catch(Exception e)
                        {
                            // Unlike the timeout branch, this one also stores the message in
                            // ConnectionError on the returned details.
                            lastError = e.InnerException != null ? e.InnerException.Message : e.Message;
                            connectionAddress.HttpStatusCode = HttpStatusCode.InternalServerError;
                            connectionAddress.ConnectionError = lastError;
                            Trace.WriteLine(e.ToString());
                            logger.LogWarning("Exception '{message}'", e.Message);
                            if (e.InnerException != null)
                            {
                                logger.LogWarning("Inner exception '{message}'", e.InnerException.Message);
                            }
                        }
                    }
                } while (addresses.Count > 0);
            }
            catch (Exception e)
            {
                // Errors outside the per-candidate try end the loop early; the details built so
                // far are kept.
                Trace.WriteLine(e.ToString());
                lastError = e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            // connectionAddress is assigned before any step of the first iteration that can fail,
            // so lastError only reaches a new record when no attempt object exists.
            return connectionAddress ??=  new ConnectionDetails(address, port, statusCode: System.Net.HttpStatusCode.Unused, error: lastError);
        }

        /// <summary>
        /// "corp\alice" gives ["corp", "alice"], and a name without a backslash gives ["", name].
        /// With more than one backslash, only the first two parts are used.
        /// </summary>
        private static string[] ParseUsernameDomain(string userName)
        {
            ArgumentException.ThrowIfNullOrEmpty(userName);

            string domain = string.Empty;
            string usernamePart = userName;

            if (userName.Contains('\\'))
            {
                var parts = userName.Split('\\');
                domain = parts[0];
                usernamePart = parts[1];
            }
            return [domain, usernamePart];
        }
    }
}
