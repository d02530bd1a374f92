/*
 * Wraps the rest of the request pipeline. An InvalidOperationException whose message carries the
 * anonymous-request text becomes a 401 response, and any other exception is logged and rethrown.
 * Every request, whether it succeeds or fails, ends with a debug line giving the remote address,
 * method, URL and status code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net;

namespace VideoOS.Installation.Manager.LocalService;

internal class HttpRequestMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _logger;
    const string EXCEPTION_ANONYMOUS_REQUEST = "An anonymous request was received in between authentication handshake requests";

    public HttpRequestMiddleware(ILogger<HttpRequestMiddleware> logger, RequestDelegate next)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (InvalidOperationException ex)
        {
            // Only this message is turned into 401. Other InvalidOperationExceptions leave through
            // the bare throw, which keeps the stack trace, and they are not logged here because
            // the next catch never sees an exception rethrown from a sibling catch.
            if (ex.Message.Contains(EXCEPTION_ANONYMOUS_REQUEST))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                return;
            }
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred!");
            throw;
        }
        finally
        {
            // Runs after the 401 return and after rethrows, so it logs whatever status code the
            // response holds at that point, for example 401 in the anonymous case.
            _logger.LogDebug("{remoteIp} ==> {method} {scheme}://{host}:{port}{url}, StatusCode: {statusCode} {statusCodeText}",
                context.Connection.RemoteIpAddress,
                context.Request.Method,
                context.Request.Scheme,
                context.Request.Host.Host,
                context.Request.Host.Port,
                context.Request.Path.Value,
                context.Response.StatusCode,
                (HttpStatusCode)context.Response.StatusCode);
        }
    }
}
