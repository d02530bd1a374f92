namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Only Success and Skipped count as success; everything else is a failure.
    /// </summary>
    public enum ArtifactAcquisitionOutcome
    {
        /// <summary>
        /// Successfully acquired (downloaded or already present).
        /// </summary>
        Success,
        /// <summary>
        /// Skipped if not required (e.g., older/optional modules).
        /// </summary>
        Skipped,
        /// <summary>
        /// Not found in any configured feed.
        /// </summary>
        NotFound,
        /// <summary>
        /// Required target folder did not exist.
        /// </summary>
        TargetFolderNotFound,
        /// <summary>
        /// Catch-all failure for anything that is not one of the cases above.
        /// </summary>
        UnknownFailure
    }

    public static class ArtifactAcquisitionOutcomeExtensions
    {
        /// <summary>
        /// Indicates success including non-error skip scenarios.
        /// </summary>
        public static bool IsSuccess(this ArtifactAcquisitionOutcome outcome) =>
            outcome is ArtifactAcquisitionOutcome.Success or ArtifactAcquisitionOutcome.Skipped;
    }
}
