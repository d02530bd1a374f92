/*
 * Distinguishes two record kinds: account name and account password.
 */
namespace VideoOS.Installer.Framework
{
    public enum RecordType
    {
        AccountName,
        AccountPassword
    }
}
