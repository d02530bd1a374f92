using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VideoOS.Installation.Manager.Core.LocalServiceClient
{
    /// <summary>
    /// Result of calling the ProductInstallerManager bulk delete endpoint.
    /// </summary>
    public class DeleteResult
    {
        /// <summary>
        /// Gets or sets the list of installer GUIDs that were successfully deleted.
        /// </summary>
        [JsonPropertyName("successfullyDeleted")]
        public List<Guid> SuccessfullyDeleted { get; set; } = new();

        /// <summary>
        /// Gets or sets the list of installer GUIDs that failed to delete or were not found.
        /// </summary>
        [JsonPropertyName("failedToDelete")]
        public List<Guid> FailedToDelete { get; set; } = new();
    }
}
