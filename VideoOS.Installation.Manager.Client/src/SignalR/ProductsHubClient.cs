/*
 * Raises OnUpdateProductsInfo with the list of ProductInfoDTO carried by each OnGetUpdatedProducts
 * message from the products hub. The base class calls RegisterHandlers after each connection build
 * and reconnect. Removing the handler first keeps a single registration.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.SignalR
{
    public class ProductsHubClient : SignalRHubClientBase
    {
        public event EventHandler<List<ProductInfoDTO>>? OnUpdateProductsInfo;

        public override string HubName => "productshub";
        public override string LogPrefix => "Products";

        protected override void RegisterHandlers()
        {
            if (HubConnection == null)
            {
                return;
            }

            // Clear and re-register handlers
            HubConnection.Remove("OnGetUpdatedProducts");
            HubConnection.On<List<ProductInfoDTO>>("OnGetUpdatedProducts", Receive_UpdatedProductsMessage);
        }

        private void Receive_UpdatedProductsMessage(List<ProductInfoDTO> productInfos)
        {
            OnUpdateProductsInfo?.Invoke(this, productInfos);
        }
    }
}
