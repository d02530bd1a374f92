using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.SignalR;

/// <summary>
/// Turns the server's sites hub messages into .NET events; the method names passed to On must match
/// what the server sends.
/// </summary>
public class SitesHubClient : SignalRHubClientBase
{
    public event EventHandler<string[]> OnDeleteHosts;
    public event EventHandler<List<SiteInfoDTO>> OnUpdateSitesInfo;
    /// <summary>
    /// No class shown here subscribes to this, so hostname updates go no further than this client.
    /// </summary>
    public event EventHandler<SiteInfoDTO> OnUpdatedSiteByHostname;
    public event EventHandler<List<SiteInfoDTO>> OnConfigurationUpdate;

    public override string HubName => "siteshub";
    public override string LogPrefix => "Sites";

    /// <summary>
    /// Skipped when there is no connection yet, so handlers only exist once a connection has been
    /// created.
    /// </summary>
    protected override void RegisterHandlers()
    {
        if (HubConnection == null)
            return;

        // Remove any handlers that might be registered and register event handlers
        HubConnection?.Remove("OnDeleteHosts");
        HubConnection?.Remove("OnGetUpdatedSiteByHostname");
        HubConnection?.Remove("OnGetUpdatedSites");
        HubConnection?.Remove("OnConfigurationUpdated");

        HubConnection.On<string[]>("OnDeleteHosts", Receive_DeleteMessage);
        HubConnection.On<SiteInfoDTO>("OnGetUpdatedSiteByHostname", Receive_UpdatedSiteByHostnameMessage);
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

    private void Receive_UpdatedSiteByHostnameMessage(SiteInfoDTO siteInfo)
    {
        OnUpdatedSiteByHostname?.Invoke(this, siteInfo);
    }
}
