/*
 * Strongly typed SignalR hub exposing no methods that clients can invoke.
 */
using Microsoft.AspNetCore.SignalR;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    public class ProductsHub : Hub<IProductsHub>
    {
    }
}
