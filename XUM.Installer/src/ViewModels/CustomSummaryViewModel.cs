/*
 * Shows the final page after a deployment run. It marks the run as completed in the shared
 * deployment settings and picks titles for an install or an uninstall. It also lists the selected
 * products and, when the service product is among them, finds a certificate to display. That
 * certificate is the one chosen during setup if there is one. Otherwise it is a LocalMachine store
 * certificate whose subject matches the one recorded in the install folder, replaced by a
 * self-signed certificate found there. A stored key can be saved to a text file or copied to the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;

namespace XUM.Installer.ViewModels
{
    public class CustomSummaryViewModel : BaseViewModel
    {
        /// <summary>
        /// Settings key stored with an empty value, so only its presence carries meaning.
        /// </summary>
        public const string INSTALLATION_COMPLETED_MODE = "INSTALLATION_COMPLETED_MODE";

        public List<ProductDefinition> Products { get; set; } = new();

        /// <summary>
        /// Holds the service product's resource names; its ProductName is what selected products
        /// are matched against.
        /// </summary>
        private readonly ProductResourceNames _serverResourceNames;

        /// <summary>
        /// Stays null unless OnNavigatedTo finds a certificate, and every certificate property
        /// reads it through a null check, so bindings show empty strings instead of failing.
        /// </summary>
        private X509Certificate2 _installedCertificate;
        private string _secureKey;

        public CustomSummaryViewModel()
        {
            _serverResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Service];

            // Only Exit is offered, because the run has already finished and there is nowhere to
            // go back or forward to.
            ShowWarning = false;
            NavigationState.IsExitButtonVisible = true;
            NavigationState.IsBackButtonVisible = false;
            NavigationState.IsNextButtonVisible = false;

            StateTitle = string.Empty;
            ComponentsTitle = string.Empty;
        }

        public bool HasCertificateInfo => _installedCertificate != null;
        public string Name => _installedCertificate == null ? string.Empty : _installedCertificate.FriendlyName;
        public string IssuerName => _installedCertificate == null ? string.Empty : _installedCertificate.IssuerName.Name;
        public string ExpirationDateString => _installedCertificate == null ? string.Empty : _installedCertificate.GetExpirationDateString();
        public string Thumbprint => _installedCertificate == null ? string.Empty : _installedCertificate.Thumbprint;
        public string SecureKey => _secureKey ?? string.Empty;
        public string StateTitle { get; set; }
        public string ComponentsTitle { get; set; }

        public static VideoOSIconSourceBase CopyIcon => new VideoOSIconBuiltInSource
        {
            Icon = VideoOSIconBuiltInSource.Icons.Copy
        };
        public override bool CanNavigateTo()
        {
            return true;
        }

        public override void OnNavigatedTo()
        {
            // Reaching this page marks the run as completed.
            Singleton<ConfigurationHelper>.Instance.DeploymentSettings[INSTALLATION_COMPLETED_MODE] = string.Empty;

            // Any deployment state other than Install is reported as an uninstall, and the ?? ""
            // keeps the titles non-null if a resource string is missing.
            if (Singleton<ProductInstaller>.Instance.DeploymentState == InstallState.Install)
            {
                StateTitle = Properties.Resources.InstallationCompleted ?? "";
                ComponentsTitle = Properties.Resources.InstalledComponents ?? "";
            }
            else
            {
                StateTitle = Properties.Resources.UninstallationCompleted ?? "";
                ComponentsTitle = Properties.Resources.UninstalledComponents ?? "";
            }
            var helper = Singleton<ConfigurationHelper>.Instance;
            Products = helper.SelectedProducts.ToList();
            OnPropertyChanged(nameof(Products));
            // Without a TrustedKey setting, _secureKey stays null and SecureKey reads as empty,
            // which disables both key commands below.
            if (helper.DeploymentSettings.TryGetValue("TrustedKey", out string value))
            {
                _secureKey = value;
            }
            var products = helper.SelectedProducts.ToList();
            // Without the service product among the selected products there is no certificate to
            // show, so the certificate properties stay empty.
            if (products.FirstOrDefault(p => p.Name.Equals(_serverResourceNames.ProductName)) == null)
            {
                return;
            }

            var serverDefinition = products.FirstOrDefault(p => p.Name == _serverResourceNames.ProductName);
            string serverInstallLocation = helper.InstallLocation;
            if (serverDefinition == null)
            {
                return;
            }

            // A certificate chosen during setup takes priority, and no install-folder lookup is
            // done when one exists.
            _installedCertificate = helper.SelectedCertificate;
            if (_installedCertificate != null)
            {
                return;
            }

            // Each valid certificate's subject is compared with the recorded subject both with
            // RemoveLeadingRdnType applied and as-is, ignoring case, and the first certificate
            // that matches is used.
            string installedSubject = SecurityHelper.GetInstalledCertificateSubject(serverInstallLocation, serverDefinition.RootFolder);
            if (installedSubject != null)
            {
                var match = CertificateHelper.GetValidCertificates(StoreName.My, StoreLocation.LocalMachine, CertificateHelper.DefaultCertificateValidator)
                    .FirstOrDefault(c => string.Equals(SecurityHelper.RemoveLeadingRdnType(c.Subject), installedSubject, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(c.Subject, installedSubject, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    _installedCertificate = match;
                }
            }
            // Because it is assigned last, a self-signed certificate found in the install folder
            // replaces any store match.
            X509Certificate2 cert = SecurityHelper.GetInstalledSelfSignedCertificate(serverInstallLocation, serverDefinition.RootFolder);
            if (cert != null)
            {
                _installedCertificate = cert;
            }
        }

        /// <summary>
        /// A new command is built on each read, and it can always execute.
        /// </summary>
        public RelayCommand DownloadKeyCommand =>
          new(_ => true, _ =>
          {
              var saveFileDialog = new Microsoft.Win32.SaveFileDialog
              {
                  FileName = "SecureKey.txt",
                  DefaultExt = ".txt",
                  Filter = "Text Documents|*.txt|Key Files|*.key|All Files|*.*"
              };

              if (saveFileDialog.ShowDialog() == true)
              {
                  // The save dialog is still shown when there is no key, but then no file is
                  // written.
                  if (!string.IsNullOrEmpty(SecureKey))
                  {
                      System.IO.File.WriteAllText(saveFileDialog.FileName, SecureKey);
                  }
              }
          });

        public RelayCommand CopyToClipboardCommand =>
            new(_ => true, _ =>
            {
                // An empty key leaves the clipboard unchanged.
                if (!string.IsNullOrEmpty(SecureKey))
                {
                    System.Windows.Clipboard.SetText(SecureKey);
                }
            });
    }
}
