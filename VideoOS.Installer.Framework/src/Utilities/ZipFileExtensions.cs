using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
/// Zip extract with file lock detection and automatic retry.
/// Overwrite files by default.
/// </summary>
public static class ZipFileExtensions
{
    // Retry up to 3 times with a sleep time of 1 second in between.
    private const int MaxAttempts = 3;
    /// <summary>
    /// This is in milliseconds, and the wait follows every failed attempt, including the last one.
    /// </summary>
    private const int SleepTime = 1000;

    /// <summary>
    ///   ExtractToDirectory implementation that can shutdown processes that locks files.
    /// </summary>
    /// <param name="source">Zip file.</param>
    /// <param name="productDefinition">Definition of product to install/upgrade.</param>
    /// <param name="destinationDirectoryName">Folder for destination.</param>
    /// <param name="progress">Progress interface.</param>
    public static void ExtractToDirectory(
        this ZipArchive source,
        ProductDefinition productDefinition,
        string destinationDirectoryName,
        IProgress<ZipProgress> progress)
    {
        // Always overwrite files.
        ExtractToDirectory(source, productDefinition, destinationDirectoryName, progress, true);
    }

    /// <summary>
    ///   ExtractToDirectory implementation that can shutdown processes that locks files.
    /// </summary>
    /// <param name="source">Zip file.</param>
    /// <param name="productDefinition">Definition of product to install/upgrade.</param>
    /// <param name="destinationDirectoryName">Folder for destination.</param>
    /// <param name="progress">Progress interface.</param>
    /// <param name="overwrite">Overwrite existing files.</param>
    public static void ExtractToDirectory(
        this ZipArchive source,
        ProductDefinition productDefinition,
        string destinationDirectoryName,
        IProgress<ZipProgress> progress,
        bool overwrite)
    {
        // - Adding Process shutdown and retry when overwriting exiting files.

        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (destinationDirectoryName == null)
        {
            throw new ArgumentNullException(nameof(destinationDirectoryName));
        }

        if (productDefinition == null)
        {
            throw new ArgumentNullException(nameof(productDefinition));
        }

        DirectoryInfo di = Directory.CreateDirectory(destinationDirectoryName);
        // The trailing separator stops a sibling folder such as "dest2" from passing the prefix
        // check against "dest".
        string destinationDirectoryWithSeparator = Path.EndsInDirectorySeparator(di.FullName)
            ? di.FullName
            : di.FullName + Path.DirectorySeparatorChar;
        var processed = 0;

        foreach (ZipArchiveEntry entry in source.Entries)
        {
            processed++;
            // GetFullPath resolves ".." segments, so the prefix check below catches entries that
            // try to escape the folder.
            string fileDestinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryWithSeparator, entry.FullName));

            if (!fileDestinationPath.StartsWith(destinationDirectoryWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("File is extracting to outside of the folder specified.");
            }

            var progressValue = new ZipProgress(source.Entries.Count, processed, entry.FullName);
            // Progress is reported before the entry is written, so it names the item in work
            // rather than one that has finished.
            progress.Report(progressValue);
            Thread.Sleep(1); // Give time for FormUi to finish presenting progress.

            // Entries ending in a separator have an empty file name and are treated as
            // directories.
            if (Path.GetFileName(fileDestinationPath).Length == 0)
            {
                // If it is a directory because entry is invalid, it must have a length of 0.
                if (entry.Length != 0)
                {
                    throw new IOException("Directory entry with data.");
                }

                Directory.CreateDirectory(fileDestinationPath);
            }
            else
            {
                // If the destination entry is a file, then we should ensure that the target directory exists.
                var destinationDirectory = Path.GetDirectoryName(fileDestinationPath);

                if (!string.IsNullOrEmpty(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                var attempts = 0;
                var done = false;

                // The loop allows MaxAttempts + 1 tries, four in all; force-close happens only on
                // the third, and processes are still queried after the last try.
                do
                {
                    attempts ++;
                    try
                    {
                        if (attempts > 1)
                        {
                            Trace.WriteLine($"[ZIP]: Attempt {attempts} to extract file: {fileDestinationPath}");
                        }

                        entry.ExtractToFile(fileDestinationPath, overwrite);
                        done = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine($"[ZIP]: Error extracting file: {fileDestinationPath} - {e.Message}");
                    }

                    // Files can be locked by other processes - or anti-virus software, no nice error happened in our test.
                    // Try shutting down processes with Who is locking this file.
                    List<Process> processesLocking = FileHelper.WhoIsLocking(fileDestinationPath);

                    if (processesLocking.Count == 0)
                    {
                        Trace.WriteLine("[ZIP]: File is not locked by any process at this time, moving to next attempt");
                    }
                    else
                    {
                        foreach (var procLocking in processesLocking)
                        {
                            Trace.WriteLine($"[ZIP]: File is locked by process: {procLocking.ProcessName} (PID: {procLocking.Id})");
                            // Earlier attempts ask for a normal shutdown; only the attempt that
                            // equals MaxAttempts forces the process to close.
                            bool bForceClose = attempts == MaxAttempts;
                            WindowsHelper.ShutdownLockingProcess(productDefinition, procLocking, bForceClose);
                        }
                    }

                    Thread.Sleep(SleepTime);
                } while (attempts <= MaxAttempts);

                // The attempts count in the message is one past the number of tries made.
                if (!done)
                {
                    throw new IOException($"Failed to extract file: {fileDestinationPath} after {attempts} attempts.");
                }
            }
        }
    }
}
