/*
 * SignalR hub that agents connect to. On connect it checks the agent's client certificate and
 * records which connection serves each agent host name in AgentsCommunicator.Connections. For
 * verified agents it then starts that host's pending tasks. On disconnect it drops the mapping
 * only if it still points at this connection, then hands the host to the disconnect handler.
 * CheckCertificate reads the agent id from the certificate subject and compares the certificate
 * and host name against what the database stores for that agent.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

using VideoOS.Installation.Manager.LocalService.Authorization;
using VideoOS.Installation.Manager.LocalService.HostedServices;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    public class AgentsHub : Hub<IAgentsHub>
    {
        private readonly ITaskList _taskList;
        private readonly IAgentDisconnectHandler _agentDisconnectHandler;

        public AgentsHub(ILoggerFactory loggerFactory, IDatabaseServiceSites dbServiceSites, ITaskList taskList, IAgentDisconnectHandler agentDisconnectHandler)
        {
            _taskList = taskList;
            _agentDisconnectHandler = agentDisconnectHandler;
            Logger = loggerFactory.CreateLogger<AgentsHub>();
            DbServiceSites = dbServiceSites;
        }

        private ILogger<AgentsHub> Logger { get; }
        private IDatabaseServiceSites DbServiceSites { get; }

        public override async Task OnConnectedAsync()
        {
            string connectionId = Context.ConnectionId;
            // The host name comes from the agentHostName query value. It is null when there is no
            // HTTP context, and it is the same key that OnDisconnectedAsync uses for removal.
            string hostName = Context.GetHttpContext()?.Request.Query["agentHostName"].ToString();
            (var authResult, _) = await CheckCertificate(hostName);

            switch (authResult)
            {
                case AuthorizationResult.Success:
                // Certificate mismatch and missing certificate still keep the connection open.
                // Only Success goes on to start tasks.
                case AuthorizationResult.FailedCertMismatch:
                case AuthorizationResult.FailedMissingCert:
                {
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        // A verified agent overwrites any existing mapping for its host. An
                        // unverified one is added only when the host has no mapping yet, so it
                        // cannot displace a connection that is already mapped.
                        if (authResult == AuthorizationResult.Success)
                            AgentsCommunicator.Connections[hostName] = connectionId;
                        else
                            AgentsCommunicator.Connections.TryAdd(hostName, connectionId);
                    }

                    await base.OnConnectedAsync();

                    if (authResult == AuthorizationResult.Success && !string.IsNullOrEmpty(hostName))
                    {
                        _taskList.StartPendingTasksUpToBatchSize(CancellationToken.None, hostName);
                    }

                    break;
                }
                default:
                {
                    // Every other result, such as FailedIncorrectCert, ends the connection without
                    // touching the mapping.
                    Context.Abort();
                    break;
                }
            }
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            string hostName = Context.GetHttpContext()?.Request.Query["agentHostName"].ToString();

            if (!string.IsNullOrEmpty(hostName))
            {
                // Removal needs both the host name and this connection id to match. If a newer
                // connection has replaced this one, its entry stays, and the disconnect handler is
                // not called.
                bool success = AgentsCommunicator.Connections.TryRemove(new KeyValuePair<string, string>(hostName, Context.ConnectionId));

                if (success)
                    await _agentDisconnectHandler.HandleAgentDisconnectAsync(hostName);
            }

            await base.OnDisconnectedAsync(exception);
        }


        /// <summary>
        /// The agent id is Guid.Empty when checking fails before the subject is parsed, and the
        /// real id otherwise.
        /// </summary>
        private async Task<(AuthorizationResult, Guid agentId)> CheckCertificate(string agentHostName = null)
        {
            var httpContext = Context.GetHttpContext();

            if (httpContext == null)
                return (AuthorizationResult.FailedMissingCert, Guid.Empty);

            X509Certificate2 cert = httpContext.Connection.ClientCertificate;

            if (cert == null)
            {
                Logger.LogError("Agent hub authorization: No client certificate provided in request from: {agentHostName}:{port}", agentHostName, httpContext.Connection.RemotePort);
                return (AuthorizationResult.FailedMissingCert, Guid.Empty);
            }

            // Checks whether the client certificate subject holds an agent id and whether the client certificate
            // is the same as the certificate stored for this agent
            string subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            // The subject must be the prefix followed by a GUID in "N" format, which is 32 hex
            // digits without hyphens. Anything else is rejected as an incorrect certificate.
            if (!subject.StartsWith("xum-agent:"))
            {
                Logger.LogError("Agent hub authorization: Invalid certificate subject : \"{subject}\"", subject);
                return (AuthorizationResult.FailedIncorrectCert, Guid.Empty);
            }

            if (!Guid.TryParseExact(subject.Substring("xum-agent:".Length), "N", out var agentId))
            {
                Logger.LogError("Agent hub authorization: Invalid certificate subject : \"{subject}\"", subject);
                return (AuthorizationResult.FailedIncorrectCert, Guid.Empty);
            }

            var (base64Cert, _) = await DbServiceSites.FindSiteSecurityInfoByIdAsync(agentId);

            // No stored certificate yields FailedMissingCert, which OnConnectedAsync still accepts
            // without starting tasks.
            if (base64Cert is null)
                return (AuthorizationResult.FailedMissingCert, agentId);

            // The presented certificate's raw bytes are encoded to base64 so they can be compared
            // exactly with the stored base64 text.
            var certBase64 = Convert.ToBase64String(cert.RawData);
            // If the certificate is not identical to the one associated with the agent, this is considered
            // an indication of misuse of agent client credentials.
            if (!string.Equals(certBase64, base64Cert, StringComparison.Ordinal))
            {
                Logger.LogDebug("Agent hub authorization: Certificate mismatch for agent : {agentId}", agentId);
                return (AuthorizationResult.FailedCertMismatch, agentId);
            }

            // The host name must be the one stored for this agent, or the connection would take
            // another host's tasks.
            var site = await DbServiceSites.FindSiteByIdAsync(agentId);
            // The comparison ignores case. If no site is found, its host name counts as null and
            // will not match a non-null query value.
            if (!string.Equals(site?.Hostname, agentHostName, StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogError("Agent hub authorization: Host name {agentHostName} does not belong to agent : {agentId}", agentHostName, agentId);
                return (AuthorizationResult.FailedIncorrectCert, agentId);
            }

            return (AuthorizationResult.Success, agentId);
        }
    }
}
