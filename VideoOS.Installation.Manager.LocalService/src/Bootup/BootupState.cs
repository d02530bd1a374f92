namespace VideoOS.Installation.Manager.LocalService.Bootup;

/// <summary>
/// The bootup progress, guarded by a task completion source so readiness is a single long lived
/// awaitable - every hosted service that needs service-ready state awaits <see cref="Completed"/>
/// instead of allocating its own wait machinery. The source is created with run-continuations-
/// async so awaiting continuations run on their own thread pool items rather than inline on the
/// thread completing it.
/// </summary>
internal sealed class BootupState : IBootupState
{
    private readonly TaskCompletionSource _completed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsReady => _completed.Task.IsCompletedSuccessfully;

    public Task Completed => _completed.Task;

    /// <summary>
    /// TrySetResult turns a repeated call into a no-op instead of throwing.
    /// </summary>
    public void MarkReady() => _completed.TrySetResult();

    public async Task<bool> WaitAsync(CancellationToken cancellationToken)
    {
        // Once ready, this skips the WaitAsync call and any cancellation exception.
        if (IsReady)
        {
            return true;
        }

        try
        {
            // Cancelling the token ends only this wait; the completion source and other waiters
            // are unaffected.
            await Completed.WaitAsync(cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
