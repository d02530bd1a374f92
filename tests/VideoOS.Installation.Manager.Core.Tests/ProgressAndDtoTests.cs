/*
 * Checks how task records become an install progress view, and how the DTO rules derive versions
 * and defaults. InstallOperationProgressBuilder.Build takes the tasks of one operation, groups
 * them per host and rolls their states up to one operation state, which IsTerminal then
 * classifies. The DTO tests cover derived version properties, equality that ignores package order,
 * and the floors and defaults that ServerOptions reports.
 */
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Core.Tests;

public class InstallProgressTests
{
    /// <summary>
    /// Builds a task with a fixed package name and a creation time in one fixed hour, so the minute
    /// alone orders the tasks; Error is set only when error text is given.
    /// </summary>
    private static TaskProperties Task(string host, TaskState state, ProductComponentType type = ProductComponentType.NotSpecified, double progress = 50, int minute = 0, string? error = null)
        => new() { HostName = host, State = state, ComponentType = type, Progress = progress, PackageFileName = "pkg.exe",
                   TimeCreated = new DateTime(2026, 1, 1, 12, minute, 0, DateTimeKind.Utc), Error = error == null ? null : new TaskError { ErrorText = error } };

    [Fact]
    public void Operation_progress_is_built_per_host_from_its_tasks()
    {
        // hostA and HOSTA count as one host, the null entry is skipped, and the earliest creation
        // time (minute 2) becomes StartedAtUtc.
        var operation = InstallOperationProgressBuilder.Build("op-1", new[]
        {
            Task("hostA", TaskState.Done, ProductComponentType.RecordingServer, 40, minute: 5),
            Task("HOSTA", TaskState.Running, ProductComponentType.ManagementServer, 50, minute: 2),
            Task("hostB", TaskState.Error, progress: 10, minute: 9, error: "boom"),
            null!,
        });

        Assert.Equal(("op-1", InstallOperationState.Running, 2), (operation.OperationId, operation.OverallState, operation.Hosts.Count));
        Assert.Equal(new DateTime(2026, 1, 1, 12, 2, 0, DateTimeKind.Utc), operation.StartedAtUtc);
        var hostA = operation.Hosts[0];
        // hostA is Running because one of its tasks still runs. The expected 75 is not the mean of
        // 40 and 50, so this pins how a finished task weighs into host progress.
        Assert.Equal((InstallOperationState.Running, 75d), (hostA.State, hostA.Progress));
        Assert.Equal(new[] { "Recording Server", "Management Server" }, hostA.Components.Select(c => c.ComponentName));
        var hostB = operation.Hosts[1];
        // A task with no component type is named after its package file, and the host takes over
        // the task's error text.
        Assert.Equal((InstallOperationState.Failed, 10d, "boom", "pkg.exe"), (hostB.State, hostB.Progress, hostB.ErrorMessage, hostB.Components[0].ComponentName));
        Assert.False(InstallOperationProgressBuilder.IsTerminal(operation.OverallState));
    }

    /// <summary>
    /// The roll-up table: no tasks, or only pending ones, give Queued. Pending beside an error, or
    /// any starting or uploading task, gives Running. Only fully finished sets reach Completed,
    /// CompletedWithErrors or Failed, the three states IsTerminal accepts.
    /// </summary>
    [Theory]
    [InlineData(InstallOperationState.Queued)]
    [InlineData(InstallOperationState.Queued, TaskState.Pending, TaskState.Pending)]
    [InlineData(InstallOperationState.Running, TaskState.Pending, TaskState.Error)]
    [InlineData(InstallOperationState.Running, TaskState.Starting)]
    [InlineData(InstallOperationState.Running, TaskState.Uploading, TaskState.Done)]
    [InlineData(InstallOperationState.Completed, TaskState.Done, TaskState.Done)]
    [InlineData(InstallOperationState.CompletedWithErrors, TaskState.Done, TaskState.Error)]
    [InlineData(InstallOperationState.Failed, TaskState.Error, TaskState.Error)]
    public void Task_states_roll_up_to_one_operation_state(InstallOperationState expected, params TaskState[] states)
    {
        var operation = InstallOperationProgressBuilder.Build("op", states.Select(s => Task("h", s)));
        Assert.Equal(expected, operation.OverallState);
        Assert.Equal(expected is InstallOperationState.Completed or InstallOperationState.CompletedWithErrors or InstallOperationState.Failed,
            InstallOperationProgressBuilder.IsTerminal(operation.OverallState));
    }
}

public class DtoRuleTests
{
    private static PackagePropertiesDTO Package(string version, PackageLocation location) =>
        new() { FileName = $"p{version}.exe", Version = new Version(version), Location = location, ComponentType = ProductComponentType.RecordingServer };

    [Fact]
    public void Updates_are_judged_against_the_patched_version()
    {
        var component = new ProductComponentDTO
        {
            ComponentType = ProductComponentType.RecordingServer,
            Version = new Version(1, 0),
            PatchInstallProperties = new PatchInstallPropertiesDTO { Version = new Version(1, 5) },
            AvailableNewerPackages = { Package("2.0", PackageLocation.Online), Package("1.2", PackageLocation.Local) },
        };

        // CurrentVersion follows the patch (1.5 rather than 1.0), LatestVersion is the highest
        // package (2.0) and SourceVersion is the local package (1.2). The local 1.2 is not above
        // 1.5, so there is no downloaded update, while the online 2.0 still counts as one.
        Assert.Equal((new Version(1, 5), new Version(2, 0), new Version(1, 2)), (component.CurrentVersion, component.LatestVersion, component.SourceVersion));
        Assert.True(component.HasAvailableUpdate);
        Assert.False(component.HasAvailableDownloadedUpdate);
        Assert.Equal("Recording Server", component.DisplayName);

        var reordered = new ProductComponentDTO
        {
            ComponentType = component.ComponentType, Version = component.Version,
            PatchInstallProperties = new PatchInstallPropertiesDTO { Version = new Version(1, 5) },
            AvailableNewerPackages = { component.AvailableNewerPackages[1], component.AvailableNewerPackages[0] },
        };
        // IsEqual ignores the order of the newer packages but not their count.
        Assert.True(component.IsEqual(reordered));
        reordered.AvailableNewerPackages.RemoveAt(0);
        Assert.False(component.IsEqual(reordered));
    }

    [Fact]
    public void Server_options_keep_their_floors_and_defaults()
    {
        // Values below their floors read back raised: 5 becomes 600, 0 becomes 1 and 60 becomes
        // 43200. A blank channel reads back as Production, and FeedBasePath has a default.
        var options = new ServerOptions { OfflineTimeoutInterval = 5, RemoteSitesUpdateBatchSize = 0, PackagesOnlineCheckInterval = 60, UpdateChannel = " " };
        Assert.Equal((600, 1, 43200, "Production", "files/Update Manager/Feed"),
            (options.OfflineTimeoutInterval, options.RemoteSitesUpdateBatchSize, options.PackagesOnlineCheckInterval, options.UpdateChannel, options.FeedBasePath));
    }
}
