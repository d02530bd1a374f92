using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Bootup.Jobs;

/// <summary>
/// Loads all packages. Critical - a failure stops the service startup.
/// </summary>
internal sealed class LoadPackagesJob : IBootupJob
{
    public string Name => "LoadPackages";

    public bool IsCritical => true;

    public Task RunAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // Resolved from the job's scope, so the database service is released together with that
        // scope.
        return services.GetRequiredService<IDatabaseServicePackages>().FindAllPackagesAsync();
    }
}
