using System.Diagnostics;

namespace VideoOS.Installer.Framework;

/// <summary>
/// Catches unhandled errors of the installer and passes them to the mode's own handling.
/// </summary>
public abstract class ErrorHandlingBase
{
    public Exception? LastError { get; private set; }

    public void Initialize()
    {
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        GetCustomErrorAttachment()?.Invoke();
    }

    /// <summary>
    /// Forgets the last error and stops catching errors, as the installer ends.
    /// </summary>
    public void ReleaseError()
    {
        LastError = null;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
        SetError((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        SetError(e.Exception, "TaskScheduler.UnobservedTaskException");
        e.SetObserved();
    }

    public void SetError(Exception error, string source)
    {
        LastError = error;
        Trace.WriteLine($"[{source}]: {error}");
        OnError(error);
    }

    protected abstract void OnError(Exception error);

    protected virtual Action? GetCustomErrorAttachment() => null;
}

/// <summary>
/// Error handling of the console runner: errors are printed.
/// </summary>
public class ConsoleErrorHandling : ErrorHandlingBase
{
    protected override void OnError(Exception error)
    {
        ConsoleHelper.PrintError(error.Message);
    }
}
