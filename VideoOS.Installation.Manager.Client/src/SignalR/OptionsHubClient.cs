/*
 * Connects to the options hub and raises OnOptionsChanged with the ServerOptions carried by each
 * OnSetOptions message. Connecting, reconnecting and restarting come from the base class, which
 * calls RegisterHandlers after each build and each reconnect.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.SignalR
{
    public class OptionsHubClient : SignalRHubClientBase
    {
        public event EventHandler<ServerOptions>? OnOptionsChanged;

        public override string HubName => "optionshub";
        public override string LogPrefix => "Options";

        protected override void RegisterHandlers()
        {
            if (HubConnection == null)
            {
                return;
            }

            // Clear and re-register handlers
            HubConnection.Remove("OnSetOptions");
            // Because the handler is removed first, repeated calls leave a single registration.
            HubConnection.On<ServerOptions>("OnSetOptions", Receive_OptionChangedMessage);
        }

        private void Receive_OptionChangedMessage(ServerOptions option)
        {
            OnOptionsChanged?.Invoke(this, option);
        }
    }
}
