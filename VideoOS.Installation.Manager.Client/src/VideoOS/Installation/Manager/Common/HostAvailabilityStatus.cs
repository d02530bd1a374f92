namespace VideoOS.Installation.Manager.Common
{
    /// <summary>
    /// The availability shown for a host in the host lists.
    /// </summary>
    public enum HostAvailabilityStatus
    {
        Online,
        Offline,
        PendingRestart
    }
}
