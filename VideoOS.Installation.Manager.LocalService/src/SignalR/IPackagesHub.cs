/*
 * Declares the package-related hub notifications for the "hubs" Swagger document. Download and
 * delete progress each carry a TaskProperties record, and install progress carries an
 * InstallOperationProgress summary. The attributes only shape the generated documentation, while
 * the method signatures define what is sent.
 */
using SignalRSwaggerGen.Attributes;
using SignalRSwaggerGen.Enums;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    [SignalRHub(autoDiscover: AutoDiscover.MethodsAndParams, documentNames: new[] { "hubs" })]
    public interface IPackagesHub
    {
        // Each SignalRReturn attribute here names the same type as the method's argument, so the
        // documented 200 payload matches what subscribers receive.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Notifies all clients for downloading a package on server", "Subscribe to this method in order to get notified about the progress of package download.", null, false)]
        [return: SignalRReturn(typeof(TaskProperties), 200, "Success")]
        Task OnDownloadPackage(TaskProperties taskProperties);

        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Notifies all clients for deleting a package from server", "Subscribe to this method in order to get notified about the progress of deleting a package.", null, false)]
        [return: SignalRReturn(typeof(TaskProperties), 200, "Success")]
        Task OnDeletePackage(TaskProperties taskProperties);

        // This method's payload describes a whole install operation rather than the single task
        // that the two methods above carry.
        [SignalRMethod("[Method]", Operation.Inherit, AutoDiscover.Params,
            "Notifies subscribers about the aggregate progress of an install operation", "Subscribe to this method in order to get the server-computed progress and completion of a whole install operation, correlated by OperationId.", null, false)]
        [return: SignalRReturn(typeof(InstallOperationProgress), 200, "Success")]
        Task OnInstallOperationProgress(InstallOperationProgress progress);
    }
}
