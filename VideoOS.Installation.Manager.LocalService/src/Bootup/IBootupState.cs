namespace VideoOS.Installation.Manager.LocalService.Bootup;

/// <summary>
/// Exposes the bootup phase to the rest of the service - hosted services wait on this before
/// doing their work, so nothing runs against the partially initialized state of a fresh start,
/// and the HTTP gate shares the same instance to hold incoming requests during bootup.
/// </summary>
public interface IBootupState
{
    /// <summary>
    /// True once every bootup job has completed.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// Completes once every bootup job has completed.
    /// </summary>
    Task Completed { get; }

    /// <summary>
    /// Waits for the bootup phase to complete. Returns false when the cancellation token fires
    /// first, so callers can shut down instead of waiting for a bootup that may never finish.
    /// </summary>
    Task<bool> WaitAsync(CancellationToken cancellationToken);
}
