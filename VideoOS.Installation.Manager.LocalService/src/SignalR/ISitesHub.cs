/*
 * Declares the site-related hub notifications documented under "hubs". Two of them send lists of
 * SiteInfoDTO, one for collection changes and one for configuration updates. The third sends an
 * array of site Guids for host deletion, and System is imported for that Guid type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SignalRSwaggerGen.Attributes;
using SignalRSwaggerGen.Enums;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    [SignalRHub(autoDiscover: AutoDiscover.MethodsAndParams, documentNames: new[] { "hubs" })]
    public interface ISitesHub
    {
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Notifies all clients when there is a change in the SiteInfo collection",
            "Subscribe to this method in order to get notified about SiteInfo changes.", null, false)]
        [return: SignalRReturn(typeof(List<SiteInfoDTO>), 200, "Success")]
        Task OnGetUpdatedSites(List<SiteInfoDTO> siteInfos);

        // This method shares its payload type with OnGetUpdatedSites, so subscribers must tell the
        // two events apart by method name rather than by argument shape.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Notifies all clients when there is a configuration update",
            "Subscribe to this method in order to get notified about configuration updates.", null, false)]
        [return: SignalRReturn(typeof(List<SiteInfoDTO>), 200, "Success")]
        Task OnConfigurationUpdated(List<SiteInfoDTO> siteInfos);

        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params, "Notifies all clients for deleting hosts",
            "Subscribe to this method in order to get notified about the hosts deletion.", null, false)]
        [return: SignalRReturn(typeof(string), 200, "Success")]
        Task OnDeleteHosts(Guid[] siteGuids);
    }
}
