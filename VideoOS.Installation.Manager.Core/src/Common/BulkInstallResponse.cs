using System.Collections.Generic;

namespace VideoOS.Installation.Manager.Core.Common
{
    /// <summary>
    /// Response for bulk installation request.
    /// </summary>
    public class BulkInstallResponse
    {
        /// <summary>
        /// Operation identifier for tracking status via SSE.
        /// </summary>
        public string OperationId { get; set; } = string.Empty;

        /// <summary>
        /// List of task identifiers being queued.
        /// </summary>
        public List<string> CreatedTaskIds { get; set; } = new();

        /// <summary>
        /// Any errors encountered during request processing.
        /// </summary>
        public List<string> Errors { get; set; } = new();
    }
}
