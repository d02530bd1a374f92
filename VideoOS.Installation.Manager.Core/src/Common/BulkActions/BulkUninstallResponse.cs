using System.Collections.Generic;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Core.Common.BulkActions
{
    /// <summary>
    /// Response for bulk uninstall request.
    /// </summary>
    public class BulkUninstallResponse
    {
        /// <summary>
        /// List of task identifiers created for this bulk operation.
        /// </summary>
        public List<string> CreatedTaskIds { get; set; } = new();

        /// <summary>
        /// Any errors encountered during request processing.
        /// </summary>
        public List<string> Errors { get; set; } = new();
    }
}
