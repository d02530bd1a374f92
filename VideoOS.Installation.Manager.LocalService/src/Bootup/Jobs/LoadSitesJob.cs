using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Bootup.Jobs;

/// <summary>
/// Loads every site from the database. Critical - a failure stops the service startup.
/// </summary>
internal sealed class LoadSitesJob : IBootupJob
{
    private readonly ILogger<LoadSitesJob> _logger;

    public LoadSitesJob(ILogger<LoadSitesJob> logger)
    {
        _logger = logger;
    }

    public string Name => "LoadSites";

    public bool IsCritical => true;

    public Task RunAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // Hands over the job's own logger, so site loading logs under this job's category; the
        // service comes from the job scope.
        return services.GetRequiredService<IDatabaseServiceSites>().LoadAllSites(_logger);
    }
}
