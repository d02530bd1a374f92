/*
 * Runs an executable to completion and reports how it ended: standard error is captured, the exit
 * code decides Result, and an exception while starting or waiting becomes a failed ProcessResult
 * instead of propagating.
 */
using System.Diagnostics;

namespace VideoOS.Installation.Manager.Agent;

/// <summary>
/// Result of a started process: Result is true when it ran and exited with 0; Error holds the
/// process' error output or the reason it could not be started.
/// </summary>
public class ProcessResult
{
    public bool Result { get; set; }
    public int ExitCode { get; set; }
    public string Error { get; set; } = string.Empty;
}

public class ProcessServices : IProcessServices
{
    private readonly ILogger<ProcessServices> _logger;

    public ProcessServices(ILogger<ProcessServices> logger)
    {
        _logger = logger;
    }

    public ProcessResult StartProcessAsCurrentUser(string processCommandLine, string? arguments = null,
        string? processWorkingDirectory = null, Process? userProcess = null)
    {
        // A Process passed in by the caller is disposed here as well, when this method returns.
        using var process = userProcess ?? new Process();
        try
        {
            process.StartInfo.FileName = processCommandLine;
            process.StartInfo.Arguments = arguments ?? string.Empty;
            // Without an explicit directory the executable's own folder is used, so
            // "C:\Pkg\setup.exe" runs in "C:\Pkg"; a bare file name gives an empty directory.
            process.StartInfo.WorkingDirectory = processWorkingDirectory ?? Path.GetDirectoryName(processCommandLine) ?? string.Empty;
            // Shell execution must be off for standard error to be redirected.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            // Reading standard error to the end before WaitForExit keeps the child from stalling
            // on a full pipe while this side waits for it to exit.
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            _logger?.LogInformation("Process '{file}' exited with code {exitCode}", processCommandLine, process.ExitCode);
            return new ProcessResult { Result = process.ExitCode == 0, ExitCode = process.ExitCode, Error = error };
        }
        catch (Exception ex)
        {
            _logger?.LogError("Failed to start process '{file}': {message}", processCommandLine, ex.Message);
            // ExitCode -1 together with the exception message reports a process that could not be
            // started or awaited.
            return new ProcessResult { Result = false, ExitCode = -1, Error = ex.Message };
        }
    }
}
