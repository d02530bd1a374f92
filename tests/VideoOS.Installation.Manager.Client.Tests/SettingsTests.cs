using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;

namespace VideoOS.Installation.Manager.Client.Tests;

public class SettingsTests
{
    [Fact]
    public void CertificateApproval_IsRememberedOnceInClientSettings_OnlyWhenAsked()
    {
        using var certificate = new CertificateRequest("CN=update-server", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.Delete(SettingsHelper.SettingsFileFullPath);

        new ValidateCertificateInitialLoginDialogViewModel(certificate, new ClientSettings(), "server01").AcceptAndContinue();
        Assert.Null(SettingsHelper.LoadSettings());

        for (int i = 0; i < 2; i++)
        {
            var settings = SettingsHelper.LoadSettings() ?? new ClientSettings();
            new ValidateCertificateInitialLoginDialogViewModel(certificate, settings, "server01") { RememberChoice = true }.AcceptAndContinue();
        }

        var stored = Assert.Single(SettingsHelper.LoadSettings()!.ApprovedServerCertificates);
        Assert.Equal(("server01", certificate.Thumbprint), (stored.ServerAddress, stored.CertificateThumbprint));
        Assert.StartsWith(Path.GetTempPath(), SettingsHelper.SettingsFileFullPath);
    }
}
