using VideoOS.Installation.Manager.Client.Common;

namespace VideoOS.Installation.Manager.Client.Tests;

public class SettingsTests
{
    /// <summary>
    /// What the certificate dialog stores when "remember my choice" is set (its view model calls
    /// these two; it cannot load here, its error path names the WPF App).
    /// </summary>
    [Fact]
    public void CertificateApproval_IsRememberedPerServerAddress_InClientSettingsJson()
    {
        if (File.Exists(SettingsHelper.SettingsFileFullPath)) File.Delete(SettingsHelper.SettingsFileFullPath);
        Assert.Null(SettingsHelper.LoadSettings());

        foreach (var (thumbprint, address) in new[] { ("AA11", "server01"), ("AA11", "SERVER01"), ("BB22", "server02"), ("CC33", "server01") })
        {
            var settings = SettingsHelper.LoadSettings() ?? new ClientSettings();
            settings.AddOrUpdateCertificate(thumbprint, "CN=" + address, address);
            SettingsHelper.SaveSettings(settings);
        }

        var stored = SettingsHelper.LoadSettings()!.ApprovedServerCertificates.Select(c => (c.ServerAddress, c.CertificateThumbprint));
        Assert.Equal([("server01", "CC33"), ("server02", "BB22")], stored);
        Assert.StartsWith(Path.GetTempPath(), SettingsHelper.SettingsFileFullPath);
    }
}
