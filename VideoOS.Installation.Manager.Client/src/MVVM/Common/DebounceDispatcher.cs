/*
 * Runs an action on the WPF dispatcher after a delay; each call cancels the run still pending
 * through the caller's shared token source, so a burst of calls leaves only the latest one
 * waiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VideoOS.Installation.Manager.Client.MVVM.Common
{
    public static class DebounceDispatcher
    {
        public static void Debounce(Action action, int milliseconds, ref CancellationTokenSource cts)
        {
            cts?.Cancel();
            var newCts = new CancellationTokenSource();
            // Storing the new source through the ref parameter is what lets the next call cancel
            // this run.
            cts = newCts;

            var token = newCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(milliseconds, token);
                    if (!token.IsCancellationRequested)
                    {
                        if (Application.Current.Dispatcher.CheckAccess())
                            action();
                        else
                            Application.Current.Dispatcher.Invoke(action);
                    }
                }
                catch (TaskCanceledException) { }
            }, token);
        }
    }
}
