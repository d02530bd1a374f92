/*
 * Enumerates three encrypted deployment option kinds: service password, service name and secure
 * string.
 */
namespace VideoOS.Installer.Framework.Deployment
{
    public enum EncryptedOptionInfo
    {
        ServicePassword,
        ServiceName,
        SecureString
    }
}
