/*
 * Checks how HostItem turns the status a service reports into its busy flag and its availability.
 * The loop assigns every HostStatus value through the Status setter, recording which values set
 * IsUpdating and which AvailabilityStatus each one gives, while a PropertyChanged handler collects
 * the names of the notifications raised.
 */
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.Tests;

public class HostRulesTests
{
    /// <summary>
    /// The host lists read the statuses the service sends: busy ones show the spinner, and the
    /// availability filter sorts hosts into online, offline and pending restart.
    /// </summary>
    [Fact]
    public void HostStatusFromService_DrivesBusyIndicatorAndAvailability()
    {
        var host = new HostItem();
        var raised = new List<string?>();
        host.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        var busy = new List<HostStatus>();
        var availability = new Dictionary<HostStatus, HostAvailabilityStatus>();

        foreach (var status in Enum.GetValues<HostStatus>())
        {
            host.Status = status;
            if (host.IsUpdating) busy.Add(status);
            availability[status] = host.AvailabilityStatus;
        }

        Assert.Equal([HostStatus.Updating, HostStatus.RemovingPatch, HostStatus.Installing, HostStatus.Uninstalling], busy);
        Assert.Equal(HostAvailabilityStatus.Offline, availability[HostStatus.NotResponding]);
        Assert.Equal(HostAvailabilityStatus.PendingRestart, availability[HostStatus.PendingReboot]);
        Assert.All(availability.Where(a => a.Key is not (HostStatus.NotResponding or HostStatus.PendingReboot)), a => Assert.Equal(HostAvailabilityStatus.Online, a.Value));
        // Only the first five names are compared, so this checks the order of the notifications
        // for a status change, not how many the whole loop raised.
        Assert.Equal(["Status", "IsUpdating", "AvailabilityStatus", "UpdatingVisibility", "StatusDescription"], raised.Take(5));
    }
}
