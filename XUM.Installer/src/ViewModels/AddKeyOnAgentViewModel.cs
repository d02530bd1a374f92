/*
 * A wizard page view model that gets a key string from the user, by typing, pasting from the
 * clipboard or reading a file, and checks it against the agent's server before the installation
 * continues. IsValid stores the key in the deployment settings, sets the agent's certificate mode
 * and runs ConnectToServer on a background task. During the HTTPS handshake the certificate
 * callback compares the server certificate with the key, so a rejected certificate makes the
 * request fault and IsValid fails. On success the page clears its own flag and then either
 * redirects to the reinstall settings page or defers to the base validation.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using Microsoft.Win32;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Platform.UI.Controls;
using XUM.Installer.InstallerTasks;
using System;
using VideoOS.Installer.Framework.Utilities;

namespace XUM.Installer.ViewModels;

public class AddKeyOnAgentViewModel : BaseViewModel
{
    // Constructor
    public AddKeyOnAgentViewModel()
    {
        // Resolved once here; IsValid uses the product name to find the agent among the selected
        // products.
        _agentResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Agent];
    }

    // Properties
    public string TrustedKey
    {
        get => _trustedKey;
        set
        {
            // Change notification is raised only on a real change, so assigning the same text
            // again notifies no one.
            if (_trustedKey != value)
            {
                _trustedKey = value;
                OnPropertyChanged(nameof(TrustedKey));
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        set
        {
            if (_hasError != value)
            {
                _hasError = value;
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    // UI Commands
    public static VideoOSIconSourceBase PasteIcon => new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.Paste };

    public static VideoOSIconSourceBase ErrorIcon =>
        new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.Error_Combined };

    /// <summary>
    /// The property builds a new command on every read.
    /// </summary>
    public RelayCommand PasteFromClipboardCommand => new(
        _ => true,
        _ =>
        {
            // When the clipboard holds no text, the current key is left as it is.
            if (Clipboard.ContainsText())
            {
                TrustedKey = Clipboard.GetText();
            }
        });

    public RelayCommand BrowseKeyCommand => new(
        _ => true,
        _ =>
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // The whole file content becomes the key, including any trailing newline.
                TrustedKey = File.ReadAllText(openFileDialog.FileName);
            }
        });

    // Overrides
    public override bool CanNavigateTo()
    {
        // The page is shown only when the setting exists and parses as true; a missing value, or
        // one such as "yes", skips it.
        if (!Singleton<ConfigurationHelper>.Instance.DeploymentSettings.TryGetValue("ADD_KEY_SCREEN", out var redirectValue))
        {
            return false;
        }

        if (bool.TryParse(redirectValue, out var shouldRedirect))
        {
            return shouldRedirect;
        }

        return false;
    }

    public override bool IsValid()
    {
        // A blank or whitespace-only key fails before any setting is written.
        if (string.IsNullOrWhiteSpace(TrustedKey))
        {
            HasError = true;
            return false;
        }

        HasError = false;

        var configHelper = Singleton<ConfigurationHelper>.Instance;
        // The key is stored before the connection test, so it stays in the settings even when the
        // test fails.
        configHelper.DeploymentSettings["TrustedKey"] = TrustedKey;

        // A missing agent product throws instead of returning false.
        var product = configHelper.SelectedProducts.FirstOrDefault(
            p => p.Name.Equals(_agentResourceNames.ProductName)
        ) ?? throw new ApplicationException($"Product {ComponentNames.Product.Agent} not found in selected products.");

        var agentOptions = product.GetOptions<AgentOptions>();
        agentOptions.CertificateMode = "SelfSigned";

#pragma warning disable CA1416
        // The port is fixed at 5109; only the host comes from the agent options.
        var testConnectionTask = Task.Run(() => ConnectToServer(agentOptions.ServerAddress, 5109));

        try
        {
            // Wait returns false after two seconds with no answer, and it throws when the task
            // faults, for example when the certificate callback rejects the server.
            if (!testConnectionTask.Wait(TimeSpan.FromSeconds(2)))
            {
                Trace.TraceError("Certificate validation failed. Error: the server did not respond in time.");
                HasError = true;
                return false;
            }
        }
        catch (Exception e)
        {
            Trace.TraceError($"Certificate validation failed. Error: {e.Message}");
            HasError = true;
            return false;
        }
#pragma warning restore CA1416

        // The user can continue the installation without restarting it.
        configHelper.DeploymentSettings.Remove("ADD_KEY_SCREEN");

        // If reinstalling, mark the key as added and navigate to the reinstall settings screen.
        if (configHelper.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
        {
            // true.ToString() stores "True", which bool.TryParse reads back as true.
            configHelper.DeploymentSettings.Remove("REINSTALL_CHANGE_SETTINGS_MODE");
            configHelper.DeploymentSettings["KEY_TO_BE_ADDED"] = true.ToString();
            Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>()
                .NavigateTo<ReinstallSettingsViewModel>();
            // False is returned after navigating explicitly, so the base validation is not reached
            // on this path.
            return false;
        }
        else
        {
            return base.IsValid();
        }
    }

    private async Task ConnectToServer(string host, int port)
    {
        // The handler routes certificate checks through the key-based callback and sends the
        // current user's Windows credentials.
        using var httpClientHandler = new HttpClientHandler();
        httpClientHandler.ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback;
        httpClientHandler.UseDefaultCredentials = true;

        var uriBuilder = new UriBuilder("https", host, port);
        var serverAddressUrl = uriBuilder.Uri;

        using var httpClient = new HttpClient(httpClientHandler)
        {
            BaseAddress = serverAddressUrl,
        };

        Trace.TraceInformation($"Send request to server with address: '{serverAddressUrl}'");

        // The response status is not inspected, so the task completes whenever any response
        // arrives and the certificate check decides the outcome.
        await httpClient.PostAsync(serverAddressUrl, null);
    }

    private bool ServerCertificateCustomValidationCallback(HttpRequestMessage httpRequestMessage, X509Certificate2 cert,
        X509Chain certChain, SslPolicyErrors policyErrors)
    {
        // A null certificate throws inside the handshake, which faults the request.
        ArgumentNullException.ThrowIfNull(cert, nameof(cert));

        // The chain and policyErrors are not consulted; acceptance depends only on the custom
        // extension OID and the key check.
        if (!cert.Extensions.Any(
                o => o.Oid?.Value == SecurityHelper.MyCertificateCustomOid))
        {
            return false;
        }

        return CertificateHelper.ValidateSelfSignedCertificate(cert, TrustedKey);
    }

    // Instance members
    private string _trustedKey = string.Empty;
    private readonly ProductResourceNames _agentResourceNames;
    private bool _hasError;
}
