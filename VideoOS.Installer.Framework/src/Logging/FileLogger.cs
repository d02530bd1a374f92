/*
 * A trace listener that appends timestamped lines to a daily log file in a brand, application and
 * logs subfolder of the common application data folder. Write only buffers text; WriteLine appends
 * its message, writes the whole buffer as one timestamped line and clears it. The most recently
 * constructed instance is kept in a static field so WriteMessage can log without holding a
 * reference.
 */
using System.Globalization;
using System.Diagnostics;

namespace VideoOS.Installer.Framework.Logging;

public class FileLogger : TraceListener
{
    private static FileLogger? _fileLoggerInstance;

    private const string DatePattern = "yyyy-MM-dd";

    internal string FileName
    {
        get
        {
            // The name is rebuilt on each access from the local date, so output moves to a new
            // file when the day changes; an Install command gives a name ending in ".Install.log".
            return $"{DateTime.Now.ToString(DatePattern, CultureInfo.InvariantCulture)}.{_command}.log";
        }
    }

    private string _location = string.Empty;
    private string _command = string.Empty;
    private System.Text.StringBuilder _stringBuilder = new System.Text.StringBuilder();

    internal FileLogger(string brandName, string applicationName, Commands command = Commands.Install)
    {
        _command = command.ToString();

        _location = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                brandName,
                applicationName,
                "logs");

        if (!System.IO.Directory.Exists(_location))
        {
            System.IO.Directory.CreateDirectory(_location);
        }

        _fileLoggerInstance = this;
    }

    /// <summary>
    /// Gets the full path to the log file.
    /// </summary>
    public string Location
    {
        get { return System.IO.Path.Combine(_location, FileName); }
    }

    #region TraceListener overrides

    public override void Write(string? message)
    {
        _stringBuilder.Append(message);
    }

    public override void WriteLine(string? message)
    {
        try
        {
            _stringBuilder.Append(message);
            string line = _stringBuilder.ToString();
            string filePath = System.IO.Path.Combine(_location, FileName);

            // FileShare.ReadWrite lets other processes keep the file open for reading or writing
            // while lines are appended.
            using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
            {
                var streamWriter = new System.IO.StreamWriter(fileStream);
                streamWriter.WriteLine($"[{DateTime.Now:O}]: {line}");
                streamWriter.Flush();
            }

            // The buffer is cleared only after a successful write; if anything throws, the error
            // is swallowed and the text stays buffered for the next WriteLine.
            _stringBuilder.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Writes a message to the file log.
    /// </summary>
    /// <param name="message">Message to write.</param>
    public static void WriteMessage(string message)
    {
        // Does nothing if no FileLogger has been constructed yet.
        _fileLoggerInstance?.WriteLine(message);
    }
    #endregion
}
