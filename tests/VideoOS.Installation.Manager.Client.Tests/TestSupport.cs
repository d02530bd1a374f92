using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

// The token cache, the plug-in registry and the settings path are process-wide statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoOS.Installation.Manager.Client.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The client keeps its settings and plug-in cache under the user's local application data;
    /// the tests point that at a temp folder before any of it is read.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectLocalAppData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

internal sealed class ListLogger : ILogger
{
    public List<string> Messages { get; } = new();
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Messages) Messages.Add(formatter(state, exception) + (exception == null ? "" : " " + exception.Message));
    }
    public bool Saw(string text) { lock (Messages) return Messages.Any(m => m.Contains(text)); }
}

/// <summary>
/// Gives a hub client of the program a connection made by the test and registers its handlers.
/// </summary>
internal static class HubAccess
{
    public static void Attach(VideoOS.Installation.Manager.Client.SignalR.SignalRHubClientBase hub, Microsoft.AspNetCore.SignalR.Client.HubConnection connection)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        typeof(VideoOS.Installation.Manager.Client.SignalR.SignalRHubClientBase).GetProperty("HubConnection", flags)!.SetValue(hub, connection);
        hub.GetType().GetMethod("RegisterHandlers", flags)!.Invoke(hub, null);
    }
}
