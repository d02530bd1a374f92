/*
 * Immutable event data for a system requirements check: the correlation id from the hub message,
 * the requirements as a JSON string and the client's cancellation token.
 */
using System;
using System.Threading;

namespace VideoOS.Installation.Manager.Agent.SignalR
{
	public class SystemRequirementsHubArgs : EventArgs
	{
		public SystemRequirementsHubArgs(string correlationId, string requirementsJson, CancellationToken cancellationToken)
		{
			CorrelationId = correlationId;
			RequirementsJson = requirementsJson;
			CancellationToken = cancellationToken;
		}

		public string CorrelationId { get; }
		public string RequirementsJson { get; }
		public CancellationToken CancellationToken { get; }
	}
}
