using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent;

/// <summary>
/// A task from the server together with the package it installs or uninstalls.
/// </summary>
public class PackageExecutionQueueItem
{
    public TaskProperties TaskProperties { get; set; }
    public PackagePropertiesDTO PackageProperties { get; set; }
}

/// <summary>
/// Thread-safe FIFO of packages waiting to be executed; an item whose package file name is already
/// queued is not accepted.
/// </summary>
public class PackageExecutionQueue : IPackageExecutionQueue
{
    private readonly Queue<PackageExecutionQueueItem> _queue = new();
    private readonly object _lock = new();

    public bool IsEmpty
    {
        get { lock (_lock) { return _queue.Count == 0; } }
    }

    public bool Enqueue(PackageExecutionQueueItem package)
    {
        lock (_lock)
        {
            if (package == null || Contains(package.PackageProperties?.FileName))
            {
                return false;
            }

            _queue.Enqueue(package);
            return true;
        }
    }

    public bool TryDequeue(out PackageExecutionQueueItem packageProperties)
    {
        lock (_lock)
        {
            return _queue.TryDequeue(out packageProperties);
        }
    }

    public List<PackageExecutionQueueItem> ToList()
    {
        lock (_lock) { return _queue.ToList(); }
    }

    public bool Contains(string fileName)
    {
        lock (_lock)
        {
            return !string.IsNullOrEmpty(fileName) &&
                   _queue.Any(item => string.Equals(item.PackageProperties?.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
