/*
 * Signs a file by running a signing tool with Azure Key Vault credentials read from environment
 * variables, retrying a failed run. Sign checks the path, asks GetProcess for a start
 * configuration and hands it to CallSignWithRetriesOK. GetProcess returns null when any credential
 * variable is empty, which Sign treats as a bypass and reports as success. GetSignProcess builds
 * the command line, quoting each value with QuoteArgument, and adds the product description and
 * vendor URL flags only when those values are usable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace VideoOS.Installer.Framework.Build
{
 
    internal class SignHelper
    {
        private string _productDescription;
        private string _vendorWWW;
        public SignHelper(string productDescription, string vendorWWW)
        {
            _productDescription = productDescription;
            _vendorWWW = vendorWWW;
        }

        /// <summary>
        /// Signs a file using the Azure SignTool.
        /// </summary>
        /// <param name="fileToSign">The path to the file to sign</param>
        /// <returns>True if signing succeeded or was bypassed, False otherwise.</returns>
        public bool Sign(string fileToSign)
        {
            // A null or empty path throws before the try block, so it reaches the caller instead
            // of being traced and turned into false.
            if (string.IsNullOrEmpty(fileToSign))
                throw new ArgumentNullException(nameof(fileToSign));

            try
            {
                Trace.TraceInformation("Sign: starting...");

                if (!File.Exists(fileToSign))
                {
                    Trace.TraceError($"Sign: Could not find file '{fileToSign}'");
                    return false;
                }

                // Null means the credentials are incomplete; returning true makes the unsigned
                // file count as a success.
                var startInfo = GetProcess(fileToSign);
                if (startInfo == null)
                {
                    // We didn't have a valid start info, just bail out
                    return true;
                }

                if (!CallSignWithRetriesOK(startInfo))
                {
                    // signing failed.
                    return false;
                }

                Trace.TraceInformation($"Sign: Signing done!");
            }
            catch (Exception ex)
            {
                Trace.TraceError("Sign: Error occured, Error: {0}", ex);
                return false;
            }
            return true;
        }

        private bool CallSignWithRetriesOK(ProcessStartInfo startInfo)
        {
            if (startInfo == null)
            {
                return false;
            }
            // Up to three runs with a three-second pause between them: if runs one and two fail,
            // the trace shows Retry: 1/3 and 2/3 as information, and a third failure logs 3/3 as
            // an error and returns false after six seconds of waiting.
            const int maxRetries = 3;
            int exitCode = 0;
            string output = string.Empty;
            for (int retries = 0; retries < maxRetries; retries++)
            {
                using (var proc = Process.Start(startInfo))
                {
                    // A process that fails to start ends the call at once, with no further
                    // attempts.
                    if (proc == null)
                    {
                        return false;
                    }
                    // Standard error is drained asynchronously while standard output is read to
                    // its end, so neither redirected pipe can fill and stall the tool; both texts
                    // go into the failure report.
                    var errorTask = proc.StandardError.ReadToEndAsync();
                    output = proc.StandardOutput.ReadToEnd();
                    output += Environment.NewLine + errorTask.Result;
                    proc.WaitForExit();
                    exitCode = proc.ExitCode;
                }
                if (exitCode == 0)
                {
                    Trace.TraceInformation($"Sign: Succedded signing");
                    return true;
                }
                string exitErrorReport = $"Sign: Error occured, ExitCode={exitCode}{Environment.NewLine} Output:{output} {Environment.NewLine} Retry: {retries + 1}/{maxRetries}\"";
                if (retries + 1 < maxRetries)
                {
                    Trace.TraceInformation(exitErrorReport);
                    System.Threading.Thread.Sleep(3000); // wait for 3 seconds before retrying
                }
                else
                {
                    Trace.TraceError(exitErrorReport);
                }
            }
            return false;
        }
        private ProcessStartInfo GetProcess(string fileToSign)
        {
            // Get environment variables for signing configuration
            string keyvaultUrl = Environment.GetEnvironmentVariable("AZURE_KEYVAULT_URL");
            string certName = Environment.GetEnvironmentVariable("AZURE_KEYVAULT_EV_CERTIFICATE_NAME");
            string tenantId = Environment.GetEnvironmentVariable("AZURE_TENANT_ID");
            string appId = Environment.GetEnvironmentVariable("AZURE_SIGN_APPLICATION_ID");
            string appSecret = Environment.GetEnvironmentVariable("AZURE_KEYVAULT_APP_SECRET");
            string timestampService = "";
            // The optional description and vendor arguments are prebuilt flag strings, or empty to
            // leave the flag out; the vendor value must be an absolute http or https URI, so one
            // without a scheme, or with another scheme, is dropped.
            string productDescriptionArg = !string.IsNullOrWhiteSpace(_productDescription) ? $"-d {QuoteArgument(_productDescription.Trim())}" : string.Empty;
            string vendorUriArg = string.Empty;
            if (Uri.TryCreate(_vendorWWW, UriKind.Absolute, out var uriResult))
            {
                if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                {
                    vendorUriArg = $"-du {QuoteArgument(_vendorWWW.Trim())}";
                }
            }

            Trace.TraceInformation($"Sign: AZURE_KEYVAULT_URL = {keyvaultUrl}");
            Trace.TraceInformation($"Sign: AZURE_KEYVAULT_EV_CERTIFICATE_NAME = {certName}");
            Trace.TraceInformation($"Sign: AZURE_TENANT_ID = {tenantId}");
            Trace.TraceInformation($"Sign: AZURE_SIGN_APPLICATION_ID = {appId}");
            // The secret is shown only as asterisks, or as nothing when unset, so its value never
            // enters the trace.
            Trace.TraceInformation($"Sign: AZURE_KEYVAULT_APP_SECRET = {(string.IsNullOrEmpty(appSecret) ? "" : "********")}");
            Trace.TraceInformation($"Sign: FileToSignPath = {fileToSign}");
            Trace.TraceInformation($"Sign: ProductDescription = {productDescriptionArg}");
            Trace.TraceInformation($"Sign: VendorWWW = {vendorUriArg}");

            // Validate environment variables for signing
            if (string.IsNullOrEmpty(keyvaultUrl) || string.IsNullOrEmpty(certName) ||
                string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(appSecret))
            {
                Trace.TraceInformation("Sign: One or more environment variables for sign not set. Bypassing signing...");
                return null;
            }

            // The timestamp server is fixed here rather than read from the environment.
            timestampService = "http://ts.ssl.com/";

            return GetSignProcess(keyvaultUrl, certName, tenantId, appId, appSecret, timestampService, fileToSign, productDescriptionArg, vendorUriArg);
        }
        private ProcessStartInfo GetSignProcess(string keyvaultUrl, string certName, string tenantId, string appId, string appSecret, string timestampService,
                                           string fileToSign, string productDescriptionArg, string vendorUriArg)
        {
            // Each value follows its flag in double quotes; the file path comes after the sha256
            // timestamp digest option, and the optional flags, possibly empty, come last.
            string arguments = $"sign -kvu {QuoteArgument(keyvaultUrl)} " +
                               $"-kvc {QuoteArgument(certName)} " +
                               $"-kvt {QuoteArgument(tenantId)} " +
                               $"-kvi {QuoteArgument(appId)} " +
                               $"-kvs {QuoteArgument(appSecret)} " +
                               $"-tr {QuoteArgument(timestampService)} " +
                               $"-td sha256 {QuoteArgument(fileToSign)} {productDescriptionArg} {vendorUriArg}";

            return new ProcessStartInfo
            {
                FileName = "azuresigntool",
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = arguments.Trim()
            };
        }

        private static string QuoteArgument(string value)
        {
            // Windows command-line quoting: backslashes before a double quote are doubled and the
            // quote is escaped, so a"b becomes a\"b.
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\
            // becomes "C:\dir\\", and null gives an empty quoted argument.
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
