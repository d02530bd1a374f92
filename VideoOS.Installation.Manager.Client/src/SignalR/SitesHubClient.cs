/*
 * Receives site-related push messages from the "siteshub" SignalR hub and re-raises each one as a
 * .NET event with this client as sender. RegisterHandlers binds three server method names to
 * private receivers, and SignalRHubMessenger listens to the resulting events.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.SignalR;

public class SitesHubClient : SignalRHubClientBase
{
    public event EventHandler<string[]> OnDeleteHosts;
    public event EventHandler<List<SiteInfoDTO>> OnUpdateSitesInfo;
    public event EventHandler<List<SiteInfoDTO>> OnConfigurationUpdate;

    public override string HubName => "siteshub";
    public override string LogPrefix => "Sites";

    protected override void RegisterHandlers()
    {
        if (HubConnection == null)
            return;

        // Remove any handlers that might be registered and register event handlers
        HubConnection?.Remove("OnDeleteHosts");
        // Removing first means that if registration runs again on the same connection, each
        // message still fires its handler once, because every On call adds another handler for
        // that name.
        HubConnection?.Remove("OnGetUpdatedSites");
        HubConnection?.Remove("OnConfigurationUpdated");

        // The service sends the deleted site ids as Guid[]; they are passed on in Id.ToString() form.
        HubConnection.On<Guid[]>("OnDeleteHosts", hostIds => Receive_DeleteMessage(Array.ConvertAll(hostIds, id => id.ToString())));
        // Each server method name must match what the hub sends. "OnGetUpdatedSites" feeds
        // OnUpdateSitesInfo and "OnConfigurationUpdated" feeds OnConfigurationUpdate.
        HubConnection.On<List<SiteInfoDTO>>("OnGetUpdatedSites", Receive_UpdatedSitesMessage);
        HubConnection.On<List<SiteInfoDTO>>("OnConfigurationUpdated", Receive_ConfigurationUpdatedMessage);
    }

    private void Receive_DeleteMessage(string[] hostIds)
    {
        OnDeleteHosts?.Invoke(this, hostIds);
    }

    private void Receive_UpdatedSitesMessage(List<SiteInfoDTO> siteInfos)
    {
        OnUpdateSitesInfo?.Invoke(this, siteInfos);
    }

    private void Receive_ConfigurationUpdatedMessage(List<SiteInfoDTO> siteInfos)
    {
        OnConfigurationUpdate?.Invoke(this, siteInfos);
    }
}
