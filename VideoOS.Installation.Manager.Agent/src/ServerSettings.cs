using System.Security;
using System.Security.Cryptography;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.Agent;

public class ServerSettings
{
	private SecureString _trustedKey;

    public const string SECTION_NAME = "ServerOptions";

	public string Hostname { get; set; } = "localhost";
    
	public int Port { get; set; } = 5109;

	public int RegisteringRetryInterval { get; set; } = 60;

	/// <summary>
	/// Write-only in effect: the getter always returns empty so the decrypted key is never read
	/// back as plain text, and an empty or null value leaves any earlier key in place.
	/// </summary>
	public string TrustedKey
	{
		get { return string.Empty; }
		set
		{
			if (!string.IsNullOrEmpty(value))
			{
				// The configured value is DPAPI-protected with machine scope, so only this host
				// can decrypt it. Off Windows there is no DPAPI: the key (a public-key hash) is
				// configured as plain text.
				var decryptedKey = OperatingSystem.IsWindows() ? WindowsSecurityHelper.DecryptByWindowsApi(value, CertificateHelper.SelfSignedSubjectName, DataProtectionScope.LocalMachine, null) : value;
				_trustedKey = WindowsSecurityHelper.ToSecureString(decryptedKey);
			}
		}
	}
    
	/// <summary>
	/// Stays null until a non-empty TrustedKey is bound; the hub client uses that null to choose
	/// default certificate validation.
	/// </summary>
	public SecureString TrustedKeySecure
	{
		get { return _trustedKey; }
	}

}
