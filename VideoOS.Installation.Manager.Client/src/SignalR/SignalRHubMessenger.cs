/*
 * Gathers four SignalR hub clients (packages, sites, options, products) into one object and
 * re-raises each hub event as a public event whose sender is this messenger, not the hub. InitHubs
 * creates and starts the hubs one after another and attaches a private forwarding handler to each
 * hub event. ReleaseHubs detaches those handlers, closes each hub and clears its field. Server
 * messages reach subscribers only between those two calls, and operation subscriptions need the
 * packages hub that InitHubs creates.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.SignalR;

public class SignalRHubMessenger
{
    /// <summary>
    /// Each hub field is null before InitHubs and after ReleaseHubs, and the null checks in
    /// ReleaseHubs and the operation subscription methods rely on that.
    /// </summary>
    private PackagesHubClient _packagesHub;
    private SitesHubClient _sitesHub;
    private OptionsHubClient _optionsHub;
    private ProductsHubClient _productsHub;

    public event EventHandler<InstallOperationProgress> InstallOperationProgressEvent;
    /// <summary>
    /// The packages, sites and options hubs all feed this single event, and the sender is always
    /// this messenger, so a subscriber cannot tell which hub changed state.
    /// </summary>
    public event EventHandler<HubConnectionState> HubConnectionStatusChangedEvent;
    public event EventHandler<TaskProperties> DownloadPackageMessageEvent;
    public event EventHandler<TaskProperties> DeletePackageMessageEvent;
    public event EventHandler<string[]> DeleteHostsMessageEvent;
    public event EventHandler<List<SiteInfoDTO>> UpdateSitesInfoMessageEvent;
    public event EventHandler<List<SiteInfoDTO>> ConfigurationUpdateEvent;
    public event EventHandler<ServerOptions> OptionsChangeEvent;
    public event EventHandler<List<ProductInfoDTO>> UpdateProductsMessageEvent; // Products updated

    /// <summary>
    /// Hubs start in sequence, and each start is awaited before the next hub is created. If a start
    /// throws, the hubs assigned so far stay in their fields and ReleaseHubs can still clean them
    /// up.
    /// </summary>
    internal async Task InitHubs()
    {
        _packagesHub = new PackagesHubClient();

        // The packages and sites hubs get their handlers only after StartHubAsync returns, while
        // the options hub gets its status handler and the products hub its update handler before
        // starting.
        await _packagesHub.StartHubAsync();
        _packagesHub.OnDownloadPackage += PackagesHub_OnDownloadPackageMessage;
        _packagesHub.OnDeletePackage += PackagesHub_OnDeletePackageMessage;
        _packagesHub.OnHubConnectionStatusChanged += Hub_OnHubConnectionStatusChanged;
        _packagesHub.OnInstallOperationProgress += PackagesHub_OnInstallOperationProgressMessage;

        _sitesHub = new SitesHubClient();

        await _sitesHub.StartHubAsync();
        _sitesHub.OnDeleteHosts += SitesHub_OnDeleteHostsMessage;
        _sitesHub.OnUpdateSitesInfo += SitesHub_OnUpdateSitesInfoMessage;
        _sitesHub.OnConfigurationUpdate += SitesHub_OnConfigurationUpdate;
        _sitesHub.OnHubConnectionStatusChanged += Hub_OnHubConnectionStatusChanged;

        _optionsHub = new OptionsHubClient();
        _optionsHub.OnHubConnectionStatusChanged += Hub_OnHubConnectionStatusChanged;

        await _optionsHub.StartHubAsync();
        _optionsHub.OnOptionsChanged += OptionsHub_OnOptionsChangedMessage;

        // No connection-status handler is attached to the products hub, so its state changes never
        // reach HubConnectionStatusChangedEvent.
        _productsHub = new ProductsHubClient();
        _productsHub.OnUpdateProductsInfo += ProductsHub_OnUpdateProductsInfo;
        await _productsHub.StartHubAsync();
    }

    // Router that just invokes the typed event
    private void Hub_OnHubConnectionStatusChanged(object sender, HubConnectionState state)
    {
        HubConnectionStatusChangedEvent?.Invoke(this, state);
    }

    /// <summary>
    /// Each hub is handled only if non-null, so this works after a full, a partial or no InitHubs.
    /// Removing a handler that was never added is a no-op in C#, which covers a hub whose start
    /// failed before wiring.
    /// </summary>
    internal async Task ReleaseHubs()
    {
        if (_packagesHub != null)
        {
            _packagesHub.OnDownloadPackage -= PackagesHub_OnDownloadPackageMessage;
            _packagesHub.OnDeletePackage -= PackagesHub_OnDeletePackageMessage;
            _packagesHub.OnHubConnectionStatusChanged -= Hub_OnHubConnectionStatusChanged;
            _packagesHub.OnInstallOperationProgress -= PackagesHub_OnInstallOperationProgressMessage;
            // Handlers are detached before the close is awaited, so nothing this hub raises during
            // or after closing is forwarded.
            await _packagesHub.CloseHubAsync();
            // Clearing the field makes a second ReleaseHubs call skip this hub and turns the
            // operation subscription methods into no-ops.
            _packagesHub = null;
        }

        if (_sitesHub != null)
        {
            _sitesHub.OnDeleteHosts -= SitesHub_OnDeleteHostsMessage;
            _sitesHub.OnUpdateSitesInfo -= SitesHub_OnUpdateSitesInfoMessage;
            _sitesHub.OnConfigurationUpdate -= SitesHub_OnConfigurationUpdate;
            _sitesHub.OnHubConnectionStatusChanged -= Hub_OnHubConnectionStatusChanged;
            await _sitesHub.CloseHubAsync();
            _sitesHub = null;
        }

        if (_optionsHub != null)
        {
            _optionsHub.OnHubConnectionStatusChanged -= Hub_OnHubConnectionStatusChanged;
            _optionsHub.OnOptionsChanged -= OptionsHub_OnOptionsChangedMessage;
            await _optionsHub.CloseHubAsync();
            _optionsHub = null;
        }

        if (_productsHub != null)
        {
            _productsHub.OnUpdateProductsInfo -= ProductsHub_OnUpdateProductsInfo;
            await _productsHub.CloseHubAsync();
            _productsHub = null;
        }
    }

    #region Handle Messages From Server

    private void SitesHub_OnUpdateSitesInfoMessage(object sender, List<SiteInfoDTO> e)
    {
        UpdateSitesInfoMessageEvent?.Invoke(this, e);
    }

    private void SitesHub_OnDeleteHostsMessage(object sender, string[] hostIds)
    {
        DeleteHostsMessageEvent?.Invoke(this, hostIds);
    }

    private void SitesHub_OnConfigurationUpdate(object sender, List<SiteInfoDTO> e)
    {
        ConfigurationUpdateEvent?.Invoke(this, e);
    }

    private void PackagesHub_OnDeletePackageMessage(object sender, TaskProperties operationInfoDto)
    {
        DeletePackageMessageEvent?.Invoke(this, operationInfoDto);
    }

    private void PackagesHub_OnDownloadPackageMessage(object sender, TaskProperties operationInfoDto)
    {
        DownloadPackageMessageEvent?.Invoke(this, operationInfoDto);
    }

    private void PackagesHub_OnInstallOperationProgressMessage(object sender, InstallOperationProgress progress)
    {
        InstallOperationProgressEvent?.Invoke(this, progress);
    }

    public Task SubscribeToOperationAsync(string operationId)
    {
        // Without a packages hub, the call completes at once and subscribes to nothing, with no
        // error.
        if (_packagesHub == null)
            return Task.CompletedTask;
        return _packagesHub.SubscribeToOperationAsync(operationId);
    }

    public Task UnsubscribeFromOperationAsync(string operationId)
    {
        if (_packagesHub == null)
            return Task.CompletedTask;
        return _packagesHub.UnsubscribeFromOperationAsync(operationId);
    }

    private void OptionsHub_OnOptionsChangedMessage(object sender, ServerOptions options)
    {
        OptionsChangeEvent?.Invoke(this, options);
    }

    /// <summary>
    /// The product list is passed on unchanged, including when it is empty.
    /// </summary>
    private void ProductsHub_OnUpdateProductsInfo(object sender, List<ProductInfoDTO> e)
    {
        UpdateProductsMessageEvent?.Invoke(this, e);
    }

    #endregion // Handle Messages From Server
}
