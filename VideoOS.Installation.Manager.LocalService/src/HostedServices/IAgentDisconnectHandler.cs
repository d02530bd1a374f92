/*
 * Contract for reacting when an agent, identified by host name, disconnects.
 */
namespace VideoOS.Installation.Manager.LocalService.HostedServices;

public interface IAgentDisconnectHandler
{
    Task HandleAgentDisconnectAsync(string hostName);
}
