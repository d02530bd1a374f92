using System.IO.Compression;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// The shared EULA archive in the local packages folder: one zip holding the EULA text.
    /// </summary>
    public static class EulaArchiveHelper
    {
        public const string EulaZipFileName = "EULA.zip";

        /// <summary>
        /// Writes a zip at <paramref name="zipFilePath"/> holding the content of <paramref name="eulaStream"/> as
        /// <paramref name="entryName"/>, replacing any file at that path.
        /// </summary>
        public static void CreateEulaArchive(string zipFilePath, string entryName, Stream eulaStream)
        {
            using var zipStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write);
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);
            using var entryStream = archive.CreateEntry(entryName).Open();
            eulaStream.CopyTo(entryStream);
        }
    }
}
