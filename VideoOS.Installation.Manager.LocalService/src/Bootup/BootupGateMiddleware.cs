using System.Diagnostics;
using VideoOS.Installation.Manager.LocalService.SignalR;

namespace VideoOS.Installation.Manager.LocalService.Bootup;

/// <summary>
/// Holds incoming HTTP requests until the service has completed bootup, so no client sees a
/// partially initialized service. SignalR routes are exempt - the real time client connects
/// during bootup and waits for job results over its hub.
/// </summary>
internal sealed class BootupGateMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<BootupGateMiddleware> _logger;

    public BootupGateMiddleware(RequestDelegate next, IHostApplicationLifetime lifetime, ILogger<BootupGateMiddleware> logger)
    {
        _next = next;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>
    /// IBootupState arrives as an InvokeAsync parameter and is resolved per request, while
    /// constructor arguments are captured once for the middleware's lifetime.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, IBootupState state)
    {
        // Once ready, requests pass after a single property check; hub routes pass even before
        // bootup completes.
        if (!state.IsReady && !IsExempt(context.Request.Path))
        {
            var elapsed = Stopwatch.StartNew();

            // Holding a request must end the moment either the client gives up or the
            // service starts shutting down - never wait for bootup that will not complete.
            using var stopWaiting = CancellationTokenSource.CreateLinkedTokenSource(
                context.RequestAborted, _lifetime.ApplicationStopping);

            if (!await state.WaitAsync(stopWaiting.Token))
            {
                // Only the application shutting down counts as rejection - a client that
                // gives up can no longer read a response anyway.
                if (!context.RequestAborted.IsCancellationRequested)
                {
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    _logger.LogWarning("Rejected {method} {path} with 503 - the service is shutting down before bootup completed",
                        context.Request.Method, context.Request.Path);
                }

                // The next delegate is never called here, so a request that stopped waiting runs
                // no handler.
                return;
            }

            _logger.LogDebug("Held {method} {path} for {elapsed:N0} ms until bootup completed",
                context.Request.Method, context.Request.Path, elapsed.Elapsed.TotalMilliseconds);
        }

        await _next(context);
    }

    /// <summary>
    /// StartsWithSegments compares whole segments: a hub route /x covers /x/negotiate but not /xy.
    /// </summary>
    private static bool IsExempt(PathString path)
    {
        foreach (var hubRoute in HubRoutes.All)
        {
            if (path.StartsWithSegments(hubRoute, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
