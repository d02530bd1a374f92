using System.Collections.Concurrent;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Lets one background service wait until another has signalled that it is ready, keyed by the
    /// signalling service's type. A signal given before anyone waits is kept.
    /// </summary>
    public static class SynchronizationHelper
    {
        private static readonly ConcurrentDictionary<Type, TaskCompletionSource> _readySignals = new();

        private static TaskCompletionSource GetSignal<T>() =>
            _readySignals.GetOrAdd(typeof(T), _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

        public static void SignalServiceReady<T>() => GetSignal<T>().TrySetResult();

        /// <summary>
        /// True when <typeparamref name="T"/> signalled within the timeout, false on timeout.
        /// Cancellation throws.
        /// </summary>
        public static async Task<bool> WaitForServiceReadyAsync<T>(CancellationToken cancellationToken, TimeSpan timeout)
        {
            try
            {
                await GetSignal<T>().Task.WaitAsync(timeout, cancellationToken);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }
    }
}
