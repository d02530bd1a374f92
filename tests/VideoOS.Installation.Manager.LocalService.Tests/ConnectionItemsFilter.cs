using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Hosting;

namespace VideoOS.Installation.Manager.LocalService.Tests;

/// <summary>
/// Kestrel gives each connection an items bag, where Negotiate authentication keeps its state;
/// TestServer has none, so each request gets one. Shared with the client's tests.
/// </summary>
internal sealed class ConnectionItemsFilter : IStartupFilter, IConnectionItemsFeature
{
    public IDictionary<object, object?> Items { get; set; } = new ConnectionItems();

    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.Use((context, nextMiddleware) =>
        {
            context.Features.Set<IConnectionItemsFeature>(new ConnectionItemsFilter());
            return nextMiddleware(context);
        });
        next(app);
    };
}
