using System.Diagnostics;
namespace VideoOS.Installer.Framework.Interop;

public class CommandLineHelper
{
    /// <summary>
    /// Executes a command on the cmd prompt and returns the result (if any). Result is returned as a list of individual lines as returned by the command. 
    /// </summary>
    /// <param name="command">The command including any options and parameters.</param>
    /// <returns>Any text received as a result of the command or null if some error occured.</returns>
    public static List<string>? ExecuteCommand(string command)
    {
        try
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + command,
                RedirectStandardOutput = true, // Capture output
                RedirectStandardError = true, // Capture errors
                CreateNoWindow = true, // Do not show a command window
                UseShellExecute = false
            };
            process.StartInfo = startInfo;

            process.Start();
            process.BeginErrorReadLine(); // Drain errors so the child cannot block on a full pipe

            // ReadToEnd blocks until stdout closes, so the one-minute wait applies only
            // afterwards. The split is on "\r\n" only, and trailing output leaves an empty last
            // element.
            var outputLines = process.StandardOutput.ReadToEnd()?.Split("\r\n")?.ToList();

            // The output is returned even if the process is still running, and the exit code is
            // not checked.
            process.WaitForExit(TimeSpan.FromMinutes(1));
            return outputLines;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            return null;
        }
    }
}
