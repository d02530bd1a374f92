/*
 * Contract for a unit of work run synchronously with a cancellation token.
 */
namespace VideoOS.Installation.Manager.LocalService;

internal interface ITask
{
    void ExecuteTask(CancellationToken cancellationToken);
}
