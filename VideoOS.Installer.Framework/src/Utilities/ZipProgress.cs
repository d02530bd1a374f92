namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
///   Progress information while extracting a zip archive.
/// </summary>
public record ZipProgress
{
    /// <summary>
    ///   Create progress information.
    /// </summary>
    /// <param name="total">Total number of entries.</param>
    /// <param name="processed">Number of processed entries.</param>
    /// <param name="currentItem">Entry currently processed.</param>
    public ZipProgress(int total, int processed, string currentItem)
    {
        // Processed counts from 1, so it equals Total when the last entry is reported.
        Total = total;
        Processed = processed;
        CurrentItem = currentItem;
    }

    /// <summary>
    ///   Total number of entries.
    /// </summary>
    public int Total { get; }

    /// <summary>
    ///   Number of processed entries.
    /// </summary>
    public int Processed { get; }

    /// <summary>
    ///   Entry currently processed.
    /// </summary>
    public string CurrentItem { get; }
}
