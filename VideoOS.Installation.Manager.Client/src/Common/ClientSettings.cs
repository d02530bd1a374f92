/*
 * Holds the server certificates the client has approved, with one entry per server address, and
 * updates an entry in place when a server presents new certificate details.
 */
namespace VideoOS.Installation.Manager.Client.Common
{
    public class ClientSettings
    {
        public List<ServerCertificateDetails> ApprovedServerCertificates { get; set; } = new List<ServerCertificateDetails>();
        public ClientSettings()
        {
        }
        public void AddOrUpdateCertificate(string thumbprint, string subject, string serverAddress)
        {
            // Matching uses the server address alone and ignores case, so a later call for the
            // same server replaces its thumbprint and subject instead of adding a second entry.
            var existing = ApprovedServerCertificates.Find(x => string.Equals(x.ServerAddress, serverAddress, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.CertificateThumbprint = thumbprint;
                existing.CertificateSubjectName = subject;
            }
            else
            {
                ApprovedServerCertificates.Add(new ServerCertificateDetails
                {
                    ServerAddress = serverAddress,
                    CertificateThumbprint = thumbprint,
                    CertificateSubjectName = subject
                });
            }
        }

        public class ServerCertificateDetails
        {
            public string ServerAddress { get; set; } = string.Empty;
            public string CertificateThumbprint { get; set; } = string.Empty;
            public string CertificateSubjectName { get; set; } = string.Empty;
        }
    }
}
