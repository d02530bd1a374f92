namespace VideoOS.Installation.Manager.LocalService.Authorization;

/// <summary>
/// Outcome of checking an agent's client certificate against the site it is trying to open a realtime connection for.
/// </summary>
public enum AuthorizationResult
{
    /// <summary>
    /// Success is the zero value, so a default-initialized result reads as Success.
    /// </summary>
    Success,
    PendingAuthorization,
    FailedCertMismatch,
    FailedIncorrectCert,
    FailedMissingCert
}
