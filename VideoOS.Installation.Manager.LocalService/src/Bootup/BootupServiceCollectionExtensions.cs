using VideoOS.Installation.Manager.LocalService.Bootup.Jobs;

namespace VideoOS.Installation.Manager.LocalService.Bootup;

internal static class BootupServiceCollectionExtensions
{
    /// <summary>
    /// Registers the bootup gate, the jobs and the service that runs them. <see cref="BootupService"/>
    /// is the only hosted service allowed to sync launch jobs - every other hosted service waits on
    /// <see cref="IBootupState"/> and begins its own work only after bootup completed.
    /// </summary>
    public static IServiceCollection AddBootup(this IServiceCollection services)
    {
        services.AddSingleton<BootupState>();
        // Forwards to the same instance; a separate registration would create a second state that
        // BootupService never marks ready, leaving the gate waiting.
        services.AddSingleton<IBootupState>(sp => sp.GetRequiredService<BootupState>());

        // The order registered here is the order the jobs run.
        services.AddBootupJob<LoadPackagesJob>();
        services.AddBootupJob<LoadSitesJob>();

        services.AddHostedService<BootupService>();

        return services;
    }

    private static IServiceCollection AddBootupJob<TJob>(this IServiceCollection services)
        where TJob : class, IBootupJob
    {
        // Jobs are singletons, so any scoped dependency must come from the provider passed to
        // RunAsync.
        return services.AddSingleton<IBootupJob, TJob>();
    }
}
