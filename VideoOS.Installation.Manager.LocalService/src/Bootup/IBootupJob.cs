namespace VideoOS.Installation.Manager.LocalService.Bootup;

/// <summary>
/// One unit of work the service must complete before it accepts client work. Jobs run in
/// registration order, inside their own service scope, while every hosted service waits on
/// <see cref="IBootupState"/>. A job executes once - bootup is not a recurring cycle, the runtime
/// hosted services take over once it is done.
/// </summary>
internal interface IBootupJob
{
    /// <summary>
    /// Identifies the job in log output.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// A critical job failing stops the service startup - the service must not run with a
    /// half-initialized state. A non-critical job failing is logged and the remaining jobs continue.
    /// </summary>
    bool IsCritical { get; }

    /// <summary>
    /// Resolve scoped services from services, not the constructor; an OperationCanceledException
    /// while the token is cancelled counts as shutdown, not failure.
    /// </summary>
    Task RunAsync(IServiceProvider services, CancellationToken cancellationToken);
}
