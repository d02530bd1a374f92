namespace VideoOS.Installation.Manager.Client.Common;

/// <summary>
/// Where one host stands in an install process: still waiting, installed, failed, or never started.
/// </summary>
public enum InstallOutcome
{
    Pending,
    Success,
    Error,
    DidNotStart
}
