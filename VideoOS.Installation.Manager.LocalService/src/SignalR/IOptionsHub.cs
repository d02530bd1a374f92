/*
 * Documents one hub notification that carries a ServerOptions object, listed with the other hub
 * contracts in the "hubs" Swagger document through SignalRSwaggerGen attributes.
 */
using SignalRSwaggerGen.Attributes;
using SignalRSwaggerGen.Enums;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    [SignalRHub(autoDiscover: AutoDiscover.MethodsAndParams, documentNames: new[] { "hubs" })]
    public interface IOptionsHub
    {
        // The return attribute names ServerOptions, the same type as the argument, as the
        // documented 200 payload.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params, "Notifies all clients for a setting changed on server",
            "Subscribe to this method in order to get notified about the the change of a server setting.", null, false)]
        [return: SignalRReturn(typeof(ServerOptions), 200, "Success")]
        Task OnSetOptions(ServerOptions serverOptions);
    }
}
