/*
 * Keeps a process-wide map from agent host name, compared case-insensitively, to that agent's
 * current hub connection id. The agents hub adds and removes entries, and CheckConnection looks up
 * a host after passing it through NetworkHelper.GetHostName.
 */
using System;
using System.Collections.Concurrent;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalService.HostedServices;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    internal static class AgentsCommunicator
    {
        public static readonly ConcurrentDictionary<string, string> Connections = new ConcurrentDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        public static string CheckConnection(string hostNameOrIp)
        {
            string hostName = NetworkHelper.GetHostName(hostNameOrIp);
            // Returns an empty string, not null, when no connection is recorded for the host.
            return Connections.TryGetValue(hostName, out string agentConnection) ? agentConnection : string.Empty;
        }
    }
}
