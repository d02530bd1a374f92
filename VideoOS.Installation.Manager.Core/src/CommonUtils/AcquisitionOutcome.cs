namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Terminal outcome of <see cref="ArtifactAcquisitionPipeline.AcquireAsync"/>.
    /// </summary>
    public enum AcquisitionOutcome
    {
        /// <summary>
        /// A valid cached file already existed at <c>finalPath</c>; no network call was made.
        /// </summary>
        CachedHit,

        /// <summary>
        /// The download completed, the validator returned <c>true</c>, and the temp file was atomically
        /// moved into place at <c>finalPath</c>.
        /// </summary>
        Published,

        /// <summary>
        /// The download raised an exception.
        /// </summary>
        DownloadFailed,

        /// <summary>
        /// The download completed but the caller-supplied validator rejected the file (typically because it
        /// was an HTML error page rather than a real binary). Considered a transient network failure - callers
        /// should usually present the same message as <see cref="DownloadFailed"/>.
        /// </summary>
        ValidationFailed,

        /// <summary>
        /// An unexpected exception was raised before the atomic publish completed.
        /// </summary>
        AcquisitionError,
    }
}
