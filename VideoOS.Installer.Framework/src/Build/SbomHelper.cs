/*
 * Runs a PowerShell merge script through pwsh to produce a software bill of materials, passing the
 * root, source, product name and path, version and output file as named script parameters.
 * Generate first makes sure a publish folder exists under the root and removes any earlier output
 * file, then starts the process, traces what it prints and blocks until pwsh exits. Every argument
 * value goes through QuoteForPowerShell, which turns it into a literal PowerShell string that also
 * survives Windows command-line parsing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace VideoOS.Installer.Framework.Build
{
    public class SbomHelper
    {
        public void Generate(string mergeScriptPath, string sbomRootPath, string sbomSourcePath, string sbomProductName, string sbomProductFullPath, string version, string sbomOutputFullPath)
        {
            var sbomPath = Path.Combine(sbomRootPath, "publish");

            // If folder does not exit create it
            if (!Directory.Exists(sbomPath))
            {
                Directory.CreateDirectory(sbomPath);
            }

            // If file exist delete it.
            if (File.Exists(sbomOutputFullPath))
            {
                File.Delete(sbomOutputFullPath);
            }

            Process process = new Process();
            process.StartInfo = new ProcessStartInfo()
            {
                FileName = "pwsh",
                UseShellExecute = false,
                Arguments = $@" -NoProfile -Command ""& {{ & {QuoteForPowerShell(mergeScriptPath)} -sbomRootPath {QuoteForPowerShell(sbomRootPath)} -sourcePath {QuoteForPowerShell(sbomSourcePath)} -productName {QuoteForPowerShell(sbomProductName)} -productFullPath {QuoteForPowerShell(sbomProductFullPath)} -productVersion {QuoteForPowerShell(version)} -outputSBOMFileName {QuoteForPowerShell(sbomOutputFullPath)} }} "" ",
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };

            var sbomDataReceivedEventHandler = new DataReceivedEventHandler(
                (o, e) =>
            {
                Trace.WriteLine($"[SBOMHelper]: {e.Data}");
            });
            process.OutputDataReceived += sbomDataReceivedEventHandler;
            process.ErrorDataReceived += sbomDataReceivedEventHandler;

            process.Start();
            process.BeginErrorReadLine();

            // Standard error lines reach the shared trace handler asynchronously, while standard
            // output is read line by line on a thread-pool worker as the calling thread waits; a
            // read error is traced rather than thrown.
            ThreadPool.QueueUserWorkItem((nil) =>
            {
                try
                {
                    while (!process.HasExited)
                    {
                        if (!process.StandardOutput.EndOfStream)
                        {
                            string line = process.StandardOutput.ReadLine();
                            Trace.WriteLine($"[SBOMHelper]: {line}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            });

            process.WaitForExit();
            process.OutputDataReceived -= sbomDataReceivedEventHandler;
            process.ErrorDataReceived -= sbomDataReceivedEventHandler;
        }

        private static string QuoteForPowerShell(string value)
        {
            // Wraps the value in single quotes and doubles each single quote inside it, including
            // the typographic variants PowerShell also treats as quotes: it's becomes 'it''s', and
            // null becomes ''.
            var quoted = "'" + Regex.Replace(value ?? string.Empty, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
            // Any double quote, with the backslashes before it, has those backslashes doubled and
            // is itself escaped, so a"b becomes 'a\"b' and survives inside the outer double-quoted
            // -Command argument.
            return Regex.Replace(quoted, @"(\\*)""", @"$1$1\""");
        }
    }
}
