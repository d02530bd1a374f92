using System.Diagnostics;

namespace VideoOS.Installation.Manager.Agent;

/// <summary>
/// Starts installer and helper processes and returns their result to the caller.
/// </summary>
public interface IProcessServices
{
    /// <summary>
    /// Start a Process
    /// Processes are started as the current user
    /// When not starting the setup, the processes are stated with Verb = runas, i.e. starting with "start as an administrator"
    /// </summary>
    /// <param name="processCommandLine">Filename or Path to program to be launched</param>
    /// <param name="arguments">Arguments on the processCommandLine</param>
    /// <param name="processWorkingDirectory">If not specified the working directory will be the installation folder</param>
    /// <param name="userProcess"></param>
    /// <returns></returns>
    ProcessResult StartProcessAsCurrentUser(string processCommandLine, string? arguments = null,
        string? processWorkingDirectory = null, Process? userProcess = null);
}
