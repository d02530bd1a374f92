/*
 * Lists the .NET 8, .NET Core 8 runtime and ASP.NET Core 8 runtime requirements for the agent.
 */
using VideoOS.Installer.Framework;

namespace XUM.Installer.InstallerTasks;

public class AgentRequirements : RequirementHandler
{
    public AgentRequirements()
    {
        Requirements = new List<Requirement>
        {
            Requirement.Defaults.NET8,
            Requirement.Defaults.RuntimeNetCore8,
            Requirement.Defaults.RuntimeAspNetCore8
        };
    }
}
