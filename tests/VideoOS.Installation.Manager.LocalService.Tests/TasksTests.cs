using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.Tests;

/// <summary>
/// Tests in this collection share one running service and run one after another. Each test
/// registers its own agent, so hosts and tasks do not clash.
/// </summary>
[Collection("service")]
public class TasksTests(ServiceFixture service)
{
    private static ProductComponentDTO Installed(string name) =>
        new() { DisplayName = name, ComponentType = ProductComponentType.RecordingServer, Version = new Version(1, 0, 0, 0), InstallDate = DateTime.UtcNow };

    private async Task<List<TaskProperties>> AllTasksAsync() =>
        (await service.Client().GetFromJsonAsync<List<TaskProperties>>("/Tasks", ServiceFixture.Json))!;

    [Fact]
    public async Task InstallUninstallRebootTasks_AreHandedToTheAgent_ProgressFlowsBack_AndShutDownFailsRunningTasks()
    {
        var agent = await service.RegisterAgentAsync(Installed("Task Server"));
        var client = service.Client();
        await service.Get<IDatabaseServicePackages>().InsertLocalPackageAsync(new PackagePropertiesDTO
        {
            FileName = "TaskServer.exe", Version = new Version(2, 0, 0, 0), ComponentType = ProductComponentType.RecordingServer,
            ComponentName = "Task Server", Location = PackageLocation.Local
        });
        // The package is written both as a table row and as a file under PackagesPath. The file's
        // bytes are arbitrary; only its presence and name matter here.
        Directory.CreateDirectory(service.PackagesPath);
        File.WriteAllBytes(Path.Combine(service.PackagesPath, "TaskServer.exe"), [1, 2, 3]);

        // Install: created by the client API, handed to the agent as Starting, progress reported back.
        var install = await client.PostAsJsonAsync("/Tasks/newinstalltasks", new[] { new BulkInstallRequest { HostName = agent.Host, ComponentName = "Task Server", Version = "2.0.0.0" } });
        var created = (await install.Content.ReadFromJsonAsync<BulkInstallResponse>(ServiceFixture.Json))!;
        // The hub subscribes to the operation id returned by the create call. The handler runs on
        // the connection's thread, hence the lock around the list.
        var progress = service.Hub("packageshub");
        var snapshots = new List<InstallOperationProgress>();
        progress.On<InstallOperationProgress>("OnInstallOperationProgress", p => { lock (snapshots) snapshots.Add(p); });
        await progress.StartAsync();
        await progress.InvokeAsync("SubscribeToOperation", created.OperationId);

        var task = await ServiceFixture.Within(agent.Tasks.Reader.ReadAsync().AsTask());
        Assert.Equal((created.CreatedTaskIds.Single(), TaskType.Install, TaskState.Starting), (task.Id, task.TaskType, task.State));
        // The task must also appear as Starting through the agent's poll endpoint, not only
        // through the handover channel.
        var polled = (await agent.Http.GetFromJsonAsync<List<TaskProperties>>("agent/v1/tasks", ServiceFixture.Json))!;
        Assert.Contains(polled, t => t.Id == task.Id && t.State == TaskState.Starting);
        // States are reported in order Uploading, Running, Done, and each report must be answered
        // with 200.
        foreach (var (state, percent) in new[] { (TaskState.Uploading, 20.0), (TaskState.Running, 60.0), (TaskState.Done, 100.0) })
            Assert.Equal(HttpStatusCode.OK, (await agent.ReportAsync(task, state, percent)).StatusCode);
        Assert.Equal(TaskState.Done, (await AllTasksAsync()).Single(t => t.Id == task.Id).State);
        // The operation's Completed state reaches the hub asynchronously, so it is awaited rather
        // than asserted at once.
        await ServiceFixture.Until(() => { lock (snapshots) return Task.FromResult(snapshots.Any(s => s.OverallState == InstallOperationState.Completed)); });

        // Uninstall: handed over once the host is free; the agent's shut-down fails it.
        var uninstall = await client.PostAsJsonAsync("/Tasks/newuninstalltasks", new[] { new Dictionary<string, string> { ["hostname"] = agent.Host, ["component"] = "Task Server" } });
        Assert.Equal(HttpStatusCode.OK, uninstall.StatusCode);
        task = await ServiceFixture.Within(agent.Tasks.Reader.ReadAsync().AsTask());
        Assert.Equal((TaskType.Uninstall, TaskState.Starting), (task.TaskType, task.State));
        (await agent.Http.PostAsJsonAsync("agent/v1/shut-down", agent.Host)).EnsureSuccessStatusCode();
        // The task is read straight after the shut-down response, so the shut-down must have
        // failed it before answering.
        var failed = (await AllTasksAsync()).Single(t => t.Id == task.Id);
        Assert.Equal((TaskState.Error, "Agent shut down while task was in progress."), (failed.State, failed.Error.ErrorText));

        // Reboot: handed to the agent; a restart of the rebooting host is refused.
        var reboot = await client.PostAsJsonAsync("/Tasks/reboothost", agent.Host);
        Assert.Equal(HttpStatusCode.OK, reboot.StatusCode);
        task = await ServiceFixture.Within(agent.Tasks.Reader.ReadAsync().AsTask());
        Assert.Equal((TaskType.Reboot, TaskState.Starting), (task.TaskType, task.State));
        // Conflict because a reboot of the same host is already handed over. An agent id that was
        // never registered gives NotFound instead.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/Tasks/restarthosts", new[] { agent.Id })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/Tasks/restarthosts", new[] { Guid.NewGuid() })).StatusCode);
    }

    [Fact]
    public async Task TasksOfOneHost_AreHandedOverOneAtATime()
    {
        var agent = await service.RegisterAgentAsync(Installed("Queue Server"));
        var request = new[] { new Dictionary<string, string> { ["hostname"] = agent.Host, ["component"] = "Queue Server" } };
        var ids = new List<string>();
        // Two identical requests create two separate tasks; nothing merges duplicates.
        for (var i = 0; i < 2; i++)
            ids.Add((await (await service.Client().PostAsJsonAsync("/Tasks/newuninstalltasks", request)).Content.ReadFromJsonAsync<BulkInstallResponse>(ServiceFixture.Json))!.CreatedTaskIds.Single());

        var first = await ServiceFixture.Within(agent.Tasks.Reader.ReadAsync().AsTask());
        Assert.Equal(ids[0], first.Id);
        // The second task stays Pending and is hidden from the agent's poll while the first is
        // unfinished.
        Assert.Equal(TaskState.Pending, (await AllTasksAsync()).Single(t => t.Id == ids[1]).State);
        Assert.DoesNotContain((await agent.Http.GetFromJsonAsync<List<TaskProperties>>("agent/v1/tasks", ServiceFixture.Json))!, t => t.Id == ids[1]);

        (await agent.ReportAsync(first, TaskState.Done, 100)).EnsureSuccessStatusCode();
        // The first task's Done report is what releases the second one to the agent.
        Assert.Equal(ids[1], (await ServiceFixture.Within(agent.Tasks.Reader.ReadAsync().AsTask())).Id);
    }

    [Fact]
    public async Task DownloadTask_FetchesTheOnlinePackageIntoTheLocalFolder_OrFailsWhenStorageLacksIt()
    {
        // A download needs no installed components, so the agent registers with none.
        var agent = await service.RegisterAgentAsync();
        var packages = service.Get<IDatabaseServicePackages>();
        foreach (var name in new[] { "Fetched.exe", "Missing.exe" })
            await packages.InsertPackageAsync(new PackagePropertiesDTO
            {
                FileName = name, Version = new Version(5, 0), ComponentType = ProductComponentType.EventServer,
                Location = PackageLocation.Online, Url = $"{ServiceFixture.OnlineUrl}/files/Feed/{name}"
            });
        // Storage is read by the fake online server on other threads, hence the lock. Only
        // Fetched.exe gets content, so Missing.exe must fail.
        lock (service.Storage)
        {
            service.Storage[$"{ServiceFixture.OnlineUrl}/files/Feed/Fetched.exe"] = [7, 7, 7];
            service.Storage[$"{ServiceFixture.OnlineUrl}/files/Feed/Fetched.exe.integrity.xml"] = "<metadata/>"u8.ToArray();
        }
        var hub = service.Hub("packageshub");
        var outcomes = new Dictionary<string, TaskProperties>();
        // Outcomes are keyed by package file name. A later update for the same package overwrites
        // the earlier one.
        hub.On<TaskProperties>("OnDownloadPackage", t => { lock (outcomes) outcomes[t.PackageFileName] = t; });
        await hub.StartAsync();

        foreach (var name in new[] { "Fetched.exe", "Missing.exe" })
        {
            // The request is accepted with OK even for a package that storage lacks; that failure
            // is only reported over the hub.
            var response = await service.Client().PostAsJsonAsync("/Tasks/newdownloadtaskstatusupdate",
                new Dictionary<string, List<string>> { ["packagename"] = [name], ["hostnames"] = [agent.Host] });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        await ServiceFixture.Until(() => { lock (outcomes) return Task.FromResult(outcomes.Count == 2); });
        Assert.Equal((TaskState.Done, 100.0), (outcomes["Fetched.exe"].State, outcomes["Fetched.exe"].Progress));
        Assert.Equal(new byte[] { 7, 7, 7 }, File.ReadAllBytes(Path.Combine(service.PackagesPath, "Fetched.exe")));
        // The integrity file next to the package is fetched into the local folder as well.
        Assert.True(File.Exists(Path.Combine(service.PackagesPath, "Fetched.exe.integrity.xml")));
        Assert.Equal(TaskState.Error, outcomes["Missing.exe"].State);
        // A failed download must leave no file behind in the packages folder.
        Assert.False(File.Exists(Path.Combine(service.PackagesPath, "Missing.exe")));
    }
}
