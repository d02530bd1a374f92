namespace VideoOS.Installation.Manager.LocalService;

/// <summary>
/// Body of POST Sites/systemrequirements/validate: the product (name and version) whose system
/// requirements the agents on the named hosts check.
/// </summary>
public class SystemRequirementsCheckRequest
{
    public string ComponentName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public List<string> HostNames { get; set; } = new();
}
