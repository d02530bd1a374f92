using System.ComponentModel.DataAnnotations;

namespace VideoOS.Installation.Manager.LocalService;

/// <summary>
/// Represents the port at which the server is going to listen for incoming connections from the agents.
/// </summary>
public class AgentsOptions
{
    /// <summary>
    /// Defaults to 0 when never set; no range check is applied here.
    /// </summary>
    public int Port { get; set; }
}
