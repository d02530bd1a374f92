/*
 * Declares the notifications the local service sends to agents as a SignalR hub contract, with
 * SignalRSwaggerGen attributes so they appear in the "hubs" Swagger document. Each method returns
 * Task. The task notification carries a TaskProperties record, the site-info and metadata requests
 * take no arguments, and the validation request takes a correlation id plus requirements JSON.
 */
using System.Threading.Tasks;
using SignalRSwaggerGen.Attributes;
using SignalRSwaggerGen.Enums;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    [SignalRHub(autoDiscover: AutoDiscover.MethodsAndParams, documentNames: new[] { "hubs" })]
    public interface IAgentsHub
    {
        // The "[Method]" name template makes SignalRSwaggerGen document each hub method under its
        // C# method name, and every method in this interface uses it.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params, "Notifies agents for new tasks added for them.",
            "Subscribe to this method in order to get notified for the new tasks added.", null, false)]
        [return: SignalRReturn(typeof(TaskProperties), 200, "Success")]
        Task OnAgentTaskAdded(TaskProperties taskProperties);

        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params, "Sends request to agents to report their site info.",
            "Subscribe to this method in order to get notified for the new site info requests.", null, false)]
        Task OnSiteInfoRequested();

        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Handles a request to update metadata asynchronously.",
            "Subscribe to this method in order to get notified for the metadata update requests.", null, false)]
        Task OnMetadataUpdateRequested();

        // The requirements are passed as a plain string, so the generated documentation shows only
        // a string and not the structure of the JSON.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Sends a request to agents to validate system requirements.",
            "Subscribe to this method to get notified when system requirements validation is requested.", null, false)]
        Task OnValidateSystemRequirementsRequested(string correlationId, string requirementsJson);
    }
}
