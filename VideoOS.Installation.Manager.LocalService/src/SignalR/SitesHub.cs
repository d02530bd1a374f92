/*
 * Strongly typed SignalR hub exposing no methods that clients can invoke.
 */
namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    public class SitesHub : Microsoft.AspNetCore.SignalR.Hub<ISitesHub>
    {
    }
}
