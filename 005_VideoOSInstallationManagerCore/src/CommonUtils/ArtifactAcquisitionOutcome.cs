namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Only Success and Skipped count as success; everything else is a failure.
    /// </summary>
    public enum AcquisitionOutcome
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

    public static class AcquisitionOutcomeExtensions
    {
        /// <summary>
        /// Indicates success including non-error skip scenarios.
        /// </summary>
        public static bool IsSuccess(this AcquisitionOutcome outcome) =>
            outcome is AcquisitionOutcome.Success or AcquisitionOutcome.Skipped;
    }
}
