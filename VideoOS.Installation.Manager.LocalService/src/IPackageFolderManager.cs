/*
 * Contract for watching a named package folder and scanning all its files, with cancellation.
 */
namespace VideoOS.Installation.Manager.LocalService;

public interface IPackageFolderManager
{
    void InitializeWatcher(string folderName);

    Task ScanAllFiles(CancellationToken stoppingToken);
}
