namespace VideoOS.Installation.Manager.Agent;

internal static class FileHelper
{
    /// <summary>
    /// Removes the Zone.Identifier stream that marks a downloaded file as coming from another
    /// computer, so Windows runs it without the blocked-file prompt. Only NTFS on Windows has it.
    /// </summary>
    public static void UnblockFile(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        File.Delete(filePath + ":Zone.Identifier");
    }
}
