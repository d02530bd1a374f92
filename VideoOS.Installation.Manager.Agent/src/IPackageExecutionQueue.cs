/*
 * Contract for a queue of package execution items that callers drain one at a time and can search
 * by file name.
 */
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent;

public interface IPackageExecutionQueue
{
    bool IsEmpty { get; }
    bool Enqueue(PackageExecutionQueueItem package);
    bool TryDequeue(out PackageExecutionQueueItem packageProperties);
    List<PackageExecutionQueueItem> ToList();
    bool Contains(string fileName);
}
