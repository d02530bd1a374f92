/*
 * Copies the display details of a server certificate for a trust dialog and, when the user accepts
 * with RememberChoice set, records that certificate in client settings. The constructor reads
 * name, issuer, subject, expiry and thumbprint once, so the view binds to plain stored values
 * rather than the certificate itself. AcceptAndContinue is the only member that writes anything,
 * and it writes only the thumbprint, subject and server address.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Platform.UI.Controls;

using Res = VideoOS.Installation.Manager.Client.Properties.Resources;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    public class ValidateCertificateInitialLoginDialogViewModel : ViewModelBase
    {
        private readonly ClientSettings _settings;
        private readonly string _serverAddress;
        private readonly string _name;
        private readonly string _issuer;
        private readonly string _subject;
        private readonly DateTime _validTo;
        private readonly string _thumbprint;

        public ValidateCertificateInitialLoginDialogViewModel(X509Certificate2 certificate, ClientSettings clientSettings, string serverAddress)
        {
            _settings = clientSettings;
            _serverAddress = serverAddress;
            // Passing false selects the subject's simple name rather than the issuer's.
            _name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            _issuer = certificate.Issuer;
            _subject = certificate.Subject;
            _validTo = certificate.NotAfter;
            _thumbprint = certificate.Thumbprint;
        }

        /// <summary>
        /// The resource format receives the OEM company, brand and product names as arguments 0, 1
        /// and 2, in that order.
        /// </summary>
        public static string DialogHeader => string.Format(Res.TrustCertificateDialogHeader, OemManager.CompanyName, OemManager.BrandName, OemManager.ProductName);

        private bool _rememberChoice;
        public bool RememberChoice
        {
            get => _rememberChoice;
            set
            {
                _rememberChoice = value;
                NotifyPropertyChanged();
            }
        }

        public string Name => _name;

        public string Issuer => _issuer;

        public string Subject => _subject;

        public DateTime ValidTo => _validTo;

        public string Thumbprint => _thumbprint;

        public static VideoOSIconSourceBase HelpIcon =>
            new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.StatusHelp };

        public void AcceptAndContinue()
        {
            // With the box unchecked, accepting persists nothing.
            if (!_rememberChoice)
                return;

            // Upsert so the same cert isn't stored multiple times when "Remember my choice" is checked repeatedly.
            try
            {
                _settings.AddOrUpdateCertificate(_thumbprint, _subject, _serverAddress);
                // Saving follows the update so the stored settings include the new or refreshed
                // entry.
                SettingsHelper.SaveSettings(_settings);
            }
            catch (Exception ex)
            {
                // Failing to save the trust preference must not block connecting; it is only logged.
                App.Logger.LogError(ex, "Failed to add or update the approved certificate to client settings.");
            }
        }
    }
}
