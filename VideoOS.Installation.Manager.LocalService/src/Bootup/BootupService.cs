using System.Diagnostics;

namespace VideoOS.Installation.Manager.LocalService.Bootup;

/// <summary>
/// Runs the registered <see cref="IBootupJob"/>s in order, one scope per job - a singleton
/// opening a scope per job both gives each job a clean resolution scope and keeps scoped
/// dependencies such as the EF Core database context per-job. Marks the service ready once
/// all jobs are done, or stops it when a critical job fails.
/// </summary>
internal sealed class BootupService : BackgroundService
{
    private readonly IEnumerable<IBootupJob> _jobs;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly BootupState _state;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<BootupService> _logger;

    public BootupService(
        IEnumerable<IBootupJob> jobs,
        IServiceScopeFactory scopeFactory,
        BootupState state,
        IHostApplicationLifetime lifetime,
        ILogger<BootupService> logger)
    {
        _jobs = jobs;
        _scopeFactory = scopeFactory;
        _state = state;
        _lifetime = lifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first: Host.StartAsync awaits this call, and a synchronous start would
        // block the service host from finishing its own startup - and, in kestrel mode,
        // from ever answering requests.
        await Task.Yield();

        // Listed once so the count in the progress log matches the jobs run, e.g. "(2/2)" for the
        // two registered jobs.
        var jobList = _jobs.ToList();
        var total = Stopwatch.StartNew();
        var index = 0;

        foreach (var job in jobList)
        {
            index++;
            var elapsed = Stopwatch.StartNew();
            try
            {
                // A fresh scope per job, disposed when the job ends or throws, so one job's scoped
                // services are released before the next starts.
                using var scope = _scopeFactory.CreateScope();
                await job.RunAsync(scope.ServiceProvider, stoppingToken);
                _logger.LogInformation("Job '{job}' completed in {elapsed:N0} ms ({index}/{total})",
                    job.Name, elapsed.Elapsed.TotalMilliseconds, index, jobList.Count);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The host is shutting down - a cancelled job is not a job failure.
                _logger.LogInformation("Bootup cancelled during job '{job}' - the service is shutting down", job.Name);
                // MarkReady is skipped here; held requests are released by ApplicationStopping
                // instead.
                return;
            }
            catch (Exception ex) when (!job.IsCritical)
            {
                // A non-critical failure, including a cancellation not caused by shutdown, is
                // logged and the loop moves on; bootup still completes.
                _logger.LogError(ex, "Job '{job}' failed after {elapsed:N0} ms - continuing with the remaining jobs",
                    job.Name, elapsed.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Critical job '{job}' failed after {elapsed:N0} ms - stopping the service",
                    job.Name, elapsed.Elapsed.TotalMilliseconds);
                // MarkReady is never reached, so the gate answers held requests with 503 as the
                // host stops.
                _lifetime.StopApplication();
                return;
            }
        }

        // Reached after every job ran, even when non-critical ones failed; with no jobs registered
        // the service is ready at once.
        _state.MarkReady();
        _logger.LogInformation("All {count} bootup job(s) completed in {elapsed:N0} ms - the service is ready",
            jobList.Count, total.Elapsed.TotalMilliseconds);
    }
}
