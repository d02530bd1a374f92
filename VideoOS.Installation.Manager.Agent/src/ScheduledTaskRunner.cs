/*
 * Runs a command line as SYSTEM with the highest privileges through the Windows Task Scheduler and
 * waits for it to finish. Run writes the command into a temporary .cmd script and creates a
 * one-shot task for it with schtasks.exe. It then starts the task, polls the task's status every
 * second for up to 30 minutes, and deletes both the task and the script in a finally block. Every
 * schtasks call goes through TryRunSchTasks, which returns false only when launching the tool
 * throws; a nonzero exit code is handled by the caller. Each outcome becomes a ProcessResult whose
 * ExitCode is -1 for local failures and otherwise the tool's or the task's code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.Agent
{
    internal sealed class ScheduledTaskRunner
    {
        private readonly ILogger _logger;

        public ScheduledTaskRunner(ILogger logger)
        {
            _logger = logger;
        }

        public ProcessResult Run(string processCommandLine, string arguments, string processWorkingDirectory)
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets its own task
            // name and concurrent runs do not collide.
            var taskName = $"VideoOS.Installation.Manager.{Guid.NewGuid():N}";
            var command = BuildScheduledTaskCommand(processCommandLine, arguments, processWorkingDirectory);
            var scriptPath = CreateScheduledTaskScript(command);

            // /SC ONCE requires a local start time in HH:mm; it is set a minute ahead, and the
            // task is started explicitly with /Run below instead of waiting for it.
            var startTime = DateTime.Now.AddMinutes(1).ToString("HH:mm", CultureInfo.InvariantCulture);
            var scheduledCommand = $"cmd.exe /c \"{scriptPath}\"";

            _logger.LogInformation("Creating scheduled task {taskName} with command: {command}", taskName, scheduledCommand);

            // /F overwrites any task that already has this name; /RU SYSTEM with /RL HIGHEST runs
            // the script as the local system account, elevated.
            if (!TryRunSchTasks(
                [
                    "/Create",
                    "/TN", taskName,
                    "/TR", scheduledCommand,
                    "/SC", "ONCE",
                    "/ST", startTime,
                    "/RL", "HIGHEST",
                    "/RU", "SYSTEM",
                    "/F"
                ],
                out var createExitCode,
                out var createOutput,
                out var createError))
            {
                _logger.LogError("Failed to create scheduled task {taskName}. Error: {error}", taskName, createError);
                return new ProcessResult { Result = false, ExitCode = -1, Error = createError };
            }

            if (createExitCode != 0)
            {
                _logger.LogWarning("Scheduled task {taskName} create exit code {exitCode}. Output: {output}. Error: {error}", taskName, createExitCode, createOutput, createError);
                // When stderr is blank, the schtasks stdout is returned as the error text instead.
                return new ProcessResult { Result = false, ExitCode = createExitCode, Error = string.IsNullOrWhiteSpace(createError) ? createOutput : createError };
            }

            // The try starts only after creation succeeded, so the finally block deletes a task
            // that exists.
            try
            {
                if (!TryRunSchTasks(["/Run", "/TN", taskName], out var runExitCode, out var runOutput, out var runError))
                {
                    _logger.LogError("Failed to run scheduled task {taskName}. Error: {error}", taskName, runError);
                    return new ProcessResult { Result = false, ExitCode = -1, Error = runError };
                }

                if (runExitCode != 0)
                {
                    _logger.LogWarning("Scheduled task {taskName} run exit code {exitCode}. Output: {output}. Error: {error}", taskName, runExitCode, runOutput, runError);
                    return new ProcessResult { Result = false, ExitCode = runExitCode, Error = string.IsNullOrWhiteSpace(runError) ? runOutput : runError };
                }

                return WaitForScheduledTaskCompletion(taskName, TimeSpan.FromMinutes(30));
            }
            finally
            {
                _logger.LogInformation("Deleting scheduled task {taskName}.", taskName);
                // The delete outcome is discarded; any schtasks output or error has already been
                // logged inside TryRunSchTasks.
                TryRunSchTasks(["/Delete", "/TN", taskName, "/F"], out _, out _, out _);
                TryDeleteScheduledTaskScript(scriptPath);
            }
        }

        /// <summary>
        /// Quotes the program path and appends the arguments verbatim. With a working directory,
        /// the whole command is wrapped in a nested cmd.exe with quotes doubled. For example, C:\a
        /// b\x.exe, /q and C:\w give: cmd.exe /c "cd /d ""C:\w"" &amp;&amp; ""C:\a b\x.exe"" /q".
        /// The /d switch also changes the drive.
        /// </summary>
        private static string BuildScheduledTaskCommand(string processCommandLine, string arguments, string processWorkingDirectory)
        {
            var command = $"\"{processCommandLine}\"";
            if (!string.IsNullOrWhiteSpace(arguments))
            {
                command += $" {arguments}";
            }

            if (string.IsNullOrWhiteSpace(processWorkingDirectory))
            {
                return command;
            }

            var escapedWorkingDirectory = processWorkingDirectory.Replace("\"", "\"\"");
            var escapedCommand = command.Replace("\"", "\"\"");
            return $"cmd.exe /c \"cd /d \"\"{escapedWorkingDirectory}\"\" && {escapedCommand}\"";
        }

        private string CreateScheduledTaskScript(string commandLine)
        {
            // The GUID in the file name keeps scripts from concurrent runs apart in the shared
            // temp folder.
            var scriptPath = Path.Combine(Path.GetTempPath(), $"VideoOS.Installation.Manager.{Guid.NewGuid():N}.cmd");
            File.WriteAllText(scriptPath, commandLine);
            _logger.LogInformation("Created scheduled task script at {scriptPath}.", scriptPath);
            return scriptPath;
        }

        /// <summary>
        /// Failures are logged rather than thrown, so cleanup inside Run's finally block cannot
        /// replace the result being returned.
        /// </summary>
        private void TryDeleteScheduledTaskScript(string scriptPath)
        {
            try
            {
                if (File.Exists(scriptPath))
                {
                    File.Delete(scriptPath);
                    _logger.LogInformation("Deleted scheduled task script at {scriptPath}.", scriptPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete scheduled task script at {scriptPath}.", scriptPath);
            }
        }

        private ProcessResult WaitForScheduledTaskCompletion(string taskName, TimeSpan timeout)
        {
            // The deadline uses UTC, so local clock changes such as daylight saving do not stretch
            // or cut the wait.
            var deadline = DateTime.UtcNow.Add(timeout);

            while (DateTime.UtcNow <= deadline)
            {
                // /FO LIST /V prints one "Key: value" line per field, which TryParseTaskQuery
                // reads.
                if (!TryRunSchTasks(["/Query", "/TN", taskName, "/FO", "LIST", "/V"], out var queryExitCode, out var queryOutput, out var queryError))
                {
                    _logger.LogError("Failed to query scheduled task {taskName}. Error: {error}", taskName, queryError);
                    return new ProcessResult { Result = false, ExitCode = -1, Error = queryError };
                }

                if (queryExitCode != 0)
                {
                    _logger.LogWarning("Scheduled task {taskName} query exit code {exitCode}. Output: {output}. Error: {error}", taskName, queryExitCode, queryOutput, queryError);
                    return new ProcessResult { Result = false, ExitCode = queryExitCode, Error = string.IsNullOrWhiteSpace(queryError) ? queryOutput : queryError };
                }

                // If neither field can be found, polling continues; any status other than Running
                // ends the wait.
                if (TryParseTaskQuery(queryOutput, out var status, out var lastRunResultText) &&
                    !string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase))
                {
                    var result = ParseTaskResult(lastRunResultText);
                    _logger.LogInformation("Scheduled task {taskName} completed with status {status} and result {result}.", taskName, status, lastRunResultText);
                    return new ProcessResult
                    {
                        Result = result == 0,
                        ExitCode = result,
                        Error = result == 0 ? string.Empty : $"Task Scheduler result: {lastRunResultText}"
                    };
                }

                // Polls once a second, so the 30-minute limit allows roughly 1800 queries.
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            return new ProcessResult { Result = false, ExitCode = -1, Error = "Scheduled task timed out." };
        }

        private static bool TryParseTaskQuery(string? output, out string? status, out string? lastRunResultText)
        {
            status = null;
            lastRunResultText = null;

            // Empty lines from \r\n pairs are dropped, and a null output yields no lines.
            var lines = (output ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Splitting at the first colon only keeps values that contain colons, such as
                // times, intact: "Last Run Result: 0x1" gives "Last Run Result" and "0x1".
                var values = line.Split(':', 2, StringSplitOptions.TrimEntries);
                if (values.Length != 2)
                {
                    continue;
                }

                if (values[0].Equals("Status", StringComparison.OrdinalIgnoreCase))
                {
                    status = values[1];
                }
                else if (values[0].Equals("Last Run Result", StringComparison.OrdinalIgnoreCase))
                {
                    lastRunResultText = values[1];
                }
            }

            // A later matching line overwrites an earlier one. Success needs only one of the two
            // fields, so status may still be null when the caller checks it.
            return status != null || lastRunResultText != null;
        }

        /// <summary>
        /// Turns the Last Run Result text into an exit code, with -1 for blank or unparseable text.
        /// "0x1" gives 1 and "267011" gives 267011. Eight hex digits parse as two's complement, so
        /// "0x80070002" gives -2147024894.
        /// </summary>
        private static int ParseTaskResult(string? lastRunResultText)
        {
            if (string.IsNullOrWhiteSpace(lastRunResultText))
            {
                return -1;
            }

            var value = lastRunResultText.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexResult))
            {
                return hexResult;
            }

            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : -1;
        }

        /// <summary>
        /// Returns true whenever schtasks ran to exit, whatever its exit code, and false only if
        /// starting or reading the process threw; then the exception message becomes the error and
        /// the exit code is -1.
        /// </summary>
        private bool TryRunSchTasks(string[] arguments, out int exitCode, out string output, out string error)
        {
            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                foreach (var argument in arguments)
                {
                    // ArgumentList passes each element as a separate argument and quotes it as
                    // needed, so values with spaces, such as the /TR command, stay one argument.
                    process.StartInfo.ArgumentList.Add(argument);
                }

                process.Start();
                // Stderr is read alongside stdout, so neither pipe can fill and block the tool.
                var errorTask = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                error = errorTask.Result;
                // Waiting for exit after both streams reach end of file ensures ExitCode is
                // available.
                process.WaitForExit();
                exitCode = process.ExitCode;

                if (!string.IsNullOrWhiteSpace(output))
                {
                    _logger.LogInformation("schtasks output: {output}", output.Trim());
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    _logger.LogWarning("schtasks error: {error}", error.Trim());
                }

                return true;
            }
            catch (Exception ex)
            {
                output = string.Empty;
                error = ex.Message;
                exitCode = -1;
                return false;
            }
        }
    }
}
