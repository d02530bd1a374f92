/*
 * Contract for building and publishing progress snapshots of an install operation, keyed by
 * operation id.
 */
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalService.HostedServices;

public interface IInstallOperationProgressService
{
    InstallOperationProgress BuildSnapshot(string operationId);

    Task PublishAsync(string operationId);

    Task PublishImmediatelyAsync(string operationId);
}
