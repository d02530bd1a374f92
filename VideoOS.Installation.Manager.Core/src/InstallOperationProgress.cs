/*
 * Turns a flat list of install task records into a progress snapshot for one operation, broken
 * down per host and per component, for JSON output with enum states written as names. Build drops
 * null tasks and groups the rest by host name. It maps each task to a component state and a 0 to
 * 100 progress value. It then rolls component states up into a host state, and host states into
 * the overall state, using the same RollUp rules. Mapping and rollup are static functions with no
 * shared state, so the result depends only on the task list passed in.
 */
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.Core;

public class InstallOperationProgress
{
    public string OperationId { get; set; } = string.Empty;

    /// <summary>
    /// The converter writes the state as its name, such as "Running", instead of its number.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public InstallOperationState OverallState { get; set; }

    public List<InstallOperationHostProgress> Hosts { get; set; } = new();

    public DateTime StartedAtUtc { get; set; }

    /// <summary>
    /// Left out of the JSON while null; Build itself never sets it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime? CompletedAtUtc { get; set; }
}

public class InstallOperationHostProgress
{
    public string HostName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public InstallOperationState State { get; set; }

    /// <summary>
    /// Mean of the component values, so it shares their 0 to 100 scale.
    /// </summary>
    public double Progress { get; set; }

    public List<InstallOperationComponentProgress> Components { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? ErrorMessage { get; set; }
}

public class InstallOperationComponentProgress
{
    public string ComponentName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ProductComponentType ComponentType { get; set; }

    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public InstallOperationState State { get; set; }

    public double Progress { get; set; }
}

public static class InstallOperationProgressBuilder
{
    public static InstallOperationProgress Build(string operationId, IEnumerable<TaskProperties>? operationTasks)
    {
        var operation = new InstallOperationProgress
        {
            OperationId = operationId,
        };

        // Null task entries and a null sequence are tolerated; with no tasks the result is Queued
        // with a default StartedAtUtc.
        var tasks = operationTasks?.Where(t => t is not null).ToList() ?? new List<TaskProperties>();

        if (tasks.Count == 0)
        {
            return operation;
        }

        // The earliest TimeCreated among the remaining tasks marks the operation's start.
        operation.StartedAtUtc = tasks.Min(t => t.TimeCreated);

        // Host names that differ only in case are merged into one host entry.
        foreach (var group in tasks.GroupBy(t => t.HostName, StringComparer.OrdinalIgnoreCase))
        {
            var host = new InstallOperationHostProgress
            {
                HostName = group.Key,
            };

            foreach (var task in group)
            {
                // Mapped once so that the component's state and its progress come from the same
                // value.
                var mapped = MapComponentState(task.State);
                host.Components.Add(new InstallOperationComponentProgress
                {
                    ComponentName = ResolveComponentName(task),
                    ComponentType = task.ComponentType,
                    State = mapped,
                    Progress = MapComponentProgress(task, mapped),
                });
            }

            host.State = RollUp(host.Components.Select(c => c.State).ToList());
            // Host progress is the plain mean of component progress with no weighting, on a 0 to
            // 100 scale: components at 100 and 0 give 50.
            host.Progress = host.Components.Count > 0
                ? host.Components.Average(c => c.Progress)
                : 0;

            // capture first host-level error
            var hostError = group.FirstOrDefault(p => p.State == TaskState.Error
                                                     && p.Error is not null);
            // Failed tasks with no Error object are passed over; if none carries one, ErrorMessage
            // stays null and is left out of the JSON.
            if (hostError?.Error is not null)
            {
                host.ErrorMessage = hostError.Error.ErrorText;
            }

            operation.Hosts.Add(host);
        }

        // Host states roll up with the component rules: a Completed host and a Failed host give
        // CompletedWithErrors, while any Running or Queued host among terminal ones keeps the
        // whole operation Running.
        operation.OverallState = RollUp(operation.Hosts.Select(h => h.State).ToList());
        return operation;
    }

    private static string ResolveComponentName(TaskProperties props)
    {
        // A non-empty display name for the component type wins; a null or empty result falls back
        // to the package file name.
        var displayName = InstalledComponentNamesHelper.GetComponentFromInstalled(props.ComponentType);
        if (!string.IsNullOrEmpty(displayName))
            return displayName;
        return props.PackageFileName;
    }

    /// <summary>
    /// True for the three end states; Queued and Running are not terminal.
    /// </summary>
    public static bool IsTerminal(InstallOperationState state) =>
        state is InstallOperationState.Completed
              or InstallOperationState.CompletedWithErrors
              or InstallOperationState.Failed;

    /// <summary>
    /// Starting and Uploading count as Running, and every TaskState value not listed here falls to
    /// Queued.
    /// </summary>
    private static InstallOperationState MapComponentState(TaskState state) => state switch
    {
        TaskState.Starting or TaskState.Running or TaskState.Uploading => InstallOperationState.Running,
        TaskState.Done => InstallOperationState.Completed,
        TaskState.Error => InstallOperationState.Failed,
        _ => InstallOperationState.Queued,
    };

    private static double MapComponentProgress(TaskProperties props, InstallOperationState state)
    {
        // Queued components report 0 and completed ones 100, whatever value the task carries.
        if (state == InstallOperationState.Queued) return 0;
        if (state == InstallOperationState.Completed) return 100;
        // Running and Failed keep the task's own value, so a task that failed at 40 still reports
        // 40.
        return props.Progress;
    }

    /// <summary>
    /// The order of checks matters: any Queued or Running value wins over terminal states, so a mix
    /// of Queued and Failed reports Running. Only a mix of Completed and Failed gives
    /// CompletedWithErrors.
    /// </summary>
    private static InstallOperationState RollUp(IReadOnlyCollection<InstallOperationState> states)
    {
        // Nothing to roll up reports Queued, the same state an operation built from no tasks
        // keeps.
        if (states.Count == 0)
        {
            return InstallOperationState.Queued;
        }

        if (states.All(s => s == InstallOperationState.Queued))
        {
            return InstallOperationState.Queued;
        }

        if (states.Any(s => s is InstallOperationState.Queued or InstallOperationState.Running))
        {
            return InstallOperationState.Running;
        }

        if (states.All(s => s == InstallOperationState.Completed))
        {
            return InstallOperationState.Completed;
        }

        if (states.All(s => s == InstallOperationState.Failed))
        {
            return InstallOperationState.Failed;
        }

        return InstallOperationState.CompletedWithErrors;
    }
}
