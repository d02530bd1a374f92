/*
 * Declares one hub notification that sends a list of ProductInfoDTO objects, documented in the
 * "hubs" Swagger document.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SignalRSwaggerGen.Attributes;
using SignalRSwaggerGen.Enums;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    [SignalRHub(autoDiscover: AutoDiscover.MethodsAndParams, documentNames: new[] { "hubs" })]
    public interface IProductsHub
    {
        // Subscribers receive the list as the argument, and the return attribute documents the
        // same List<ProductInfoDTO> as the 200 payload.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params, "Notifies all clients when there is a change in the ProductInfo collection",
            "Subscribe to this method in order to get notified about ProductInfo changes.", null, false)]
        [return: SignalRReturn(typeof(List<ProductInfoDTO>), 200, "Success")]
        Task OnGetUpdatedProducts(List<ProductInfoDTO> products);
    }
}
