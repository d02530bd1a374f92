/*
 * Event data for hub requests: the task properties, which are null for site info and metadata
 * requests, plus the client's cancellation token.
 */
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent.SignalR
{
	public class HubTaskArgs : EventArgs
	{
		public HubTaskArgs(TaskProperties taskProperties, System.Threading.CancellationToken cancellationToken)
		{
			this.TaskProperties = taskProperties;
			CancellationToken = cancellationToken;
		}

		public TaskProperties TaskProperties { get; set; }
		public System.Threading.CancellationToken CancellationToken { get; set; }
	}
}
