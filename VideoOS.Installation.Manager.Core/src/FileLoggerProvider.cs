/*
 * Writes log messages from every FileLogger into one shared daily file; the stream, settings and
 * counters are static, so all provider instances and loggers share them. Each message goes through
 * WriteToFile under one lock, which reopens the file when the local date changes, writes a start
 * header once per process, and, when a size limit is set and the file has grown past it, either
 * moves the file aside and starts a new one or drops the oldest lines to make room. Size limit and
 * rolling take effect only after LoadSettings sets them. Write errors are counted and the first
 * one kept instead of thrown, and BootupDiagnostics reports them later.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace VideoOS.Installation.Manager.Core
{
    public class FileLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Lower bound for the trimming buffer's initial capacity; the list still grows past it if
        /// the file holds more lines.
        /// </summary>
        private const int MIN_LINES = 10000;

        // Assuming each line consumes 1 KB
        private const int BYTES_PER_KB = 1024;

        /// <summary>
        /// Serializes every write, because all loggers share the one static stream, writer and
        /// reader.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Set on the first write and never reset, so the start header appears once per process,
        /// not again in each new daily file.
        /// </summary>
        private static bool _isInitialized = false;
        private static FileStream? _fileStream = null;
        private static StreamWriter? _writer = null;
        private static StreamReader? _reader = null;
        /// <summary>
        /// Reused on each trim to hold the lines kept from the file.
        /// </summary>
        private static List<string>? _readLines = null;
        private static bool _isRolling = false;
        /// <summary>
        /// yyyyMMdd of the open file; null forces the next write to reopen, which Dispose relies
        /// on.
        /// </summary>
        private static string? _lastDateTime = null;
        private static string? _logFolder = null;
        private static string? _fileNamePattern = null;
        private static string? _fileName = null;
        private static int _maxLines = 0;
        /// <summary>
        /// Zero or negative turns off all overflow handling in WriteToFile.
        /// </summary>
        private static int _logFileMaxSizeBytes = 0;

        private static LogLevel _logLevel = LogLevel.Information;

        public static Exception? FirstWriteFailure => _firstWriteFailure;
        public static int WriteFailureCount => _writeFailureCount;
        public static string? LogFolder => _logFolder;

        private static Exception? _firstWriteFailure;
        private static int _writeFailureCount;

        /// <summary>
        /// Sets the static level, so the change applies at once to every logger from any provider.
        /// </summary>
        public LogLevel LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }

        /// <summary>
        /// Opens no file; the first write does. A later instance overwrites the folder and pattern
        /// for all.
        /// </summary>
        public FileLoggerProvider(string logFolder, string fileNamePattern, LogLevel logLevel)
        {
            _logFolder = logFolder;
            _fileNamePattern = fileNamePattern;
            _logLevel = logLevel;
        }
        public void LoadSettings(LogLevel logLevel, string logFileSize, string logFileRolling)
        {
            LogLevel = logLevel;

            // A null or non-numeric size leaves the previous limit in place.
            if (logFileSize != null && int.TryParse(logFileSize, out int size))
            {
                _logFileMaxSizeBytes = size;
                if (_logFileMaxSizeBytes > 0)
                {
                    // Example: 20,480,000 bytes gives 20,000 lines; 5,000,000 gives 4,882, raised
                    // to 10,000.
                    _maxLines = Math.Max(_logFileMaxSizeBytes / BYTES_PER_KB, MIN_LINES);
                    _readLines = new List<string>(_maxLines);
                }
            }

            if (logFileRolling != null)
            {
                // Any value other than "true" in any letter case turns rolling off.
                _isRolling = logFileRolling.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(categoryName);
        }

        /// <summary>
        /// Returns early while the date is unchanged, so the file is reopened at most once per day
        /// and on the first write after Dispose.
        /// </summary>
        private static void UpdateLogFileNames()
        {
            string currentDate = DateTime.Now.ToString("yyyyMMdd");
            if (_lastDateTime == currentDate)
                return;

            _lastDateTime = currentDate;
            if (!Directory.Exists(_logFolder))
                Directory.CreateDirectory(_logFolder!);

            FlushAndDisposeStreams();

            _fileName = Path.Combine(_logFolder!, $"{_fileNamePattern} - {_lastDateTime}.log");

            // Open FileStream once here as a singleton
            _fileStream = new FileStream(_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            _fileStream.Seek(0, SeekOrigin.End);    // Move to the end of the stream
            _writer = new StreamWriter(_fileStream);
            _reader = new StreamReader(_fileStream);
            _lastDateTime = currentDate;
        }

        private static void WriteToFile(string msg)
        {
            lock (_lock)
            {
                try
                {
                    // Update log file names if date changed (and sets file handles)
                    UpdateLogFileNames();

                    if (!_isInitialized)
                    {
                        _isInitialized = true;
                        WriteServiceStartHeader();
                    }

                    if (_logFileMaxSizeBytes > 0)
                    {
                        // Roll or trim the file once it exceeds the configured maximum size.
                        if (_fileStream!.Length > _logFileMaxSizeBytes)
                        {
                            HandleLogFileOverflow(msg);
                            // HandleLogFileOverflow writes the message itself, so it must not be
                            // written again below.
                            return;
                        }
                    }

                    _writer!.WriteLine(msg);

                    // Flushing both writer and stream after each message puts it on disk before
                    // the lock is released.
                    _writer.Flush();
                    _fileStream!.Flush();    // Ensure stream buffer is flushed
                }
                catch (Exception unexpected)
                {
                    // Swallow exceptions by design as log-and-continue. We can't log anything to logfile since it failed, no recursion.
                    _writeFailureCount++;
                    // Only the first exception is kept; later ones only raise the count.
                    _firstWriteFailure ??= unexpected;
                }
            }
        }
        private static void WriteServiceStartHeader()
        {
            _writer!.WriteLine();
            _writer!.WriteLine("------------------------------------------------------------");
            _writer!.WriteLine($"[{DateTime.Now:O}] [Information] Started ProcessID: {Environment.ProcessId:D5}");
            _writer!.WriteLine("------------------------------------------------------------");

            _writer.Flush();
        }
        /// <summary>
        /// Not flushed here; the caller flushes after the message that follows.
        /// </summary>
        private static void WriteRollingHeader()
        {
            _writer!.WriteLine();
            _writer!.WriteLine("------------------------------------------------------------");
            _writer!.WriteLine($"[{DateTime.Now:O}] [Information] New Log File Rolling-Overflow ProcessID: {Environment.ProcessId:D5}");
            _writer!.WriteLine("------------------------------------------------------------");
        }

        private static void HandleLogFileOverflow(string msg)
        {
            if (_isRolling)
            {
                FlushAndDisposeStreams();
                // Move the full log file aside with a time suffix and continue in a new file.
                string rolledFileName = Path.Combine(_logFolder!, $"{_fileNamePattern} - {_lastDateTime} - {DateTime.Now:HHmmss}.log");
                try
                {
                    File.Move(_fileName!, rolledFileName);
                }
                finally
                {
                    // After a successful move this creates a new empty file under the daily name.
                    _fileStream = new FileStream(_fileName!, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    _fileStream.Seek(0, SeekOrigin.End);
                    _writer = new StreamWriter(_fileStream);
                    _reader = new StreamReader(_fileStream);
                }

                WriteRollingHeader();

                _writer.WriteLine(msg);
                _writer.Flush();
            }
            else
            {
                // Drop as many leading lines as the new message has and rewrite the file.
                int msgLineCount = msg.Split([Environment.NewLine], StringSplitOptions.None).Length;

                _readLines!.Clear();

                // Reading restarts from the beginning, so header lines are trimmed like any other.
                _fileStream!.Seek(0, SeekOrigin.Begin);
                int index = 0;
                while (!_reader!.EndOfStream)
                {
                    index++;
                    string? readLine = _reader.ReadLine();
                    // Skips the first msgLineCount lines, keeping the rest in order.
                    if (index > msgLineCount)
                    {
                        _readLines.Add(readLine!);
                    }
                }

                // Rewrites in place from the start; the line count stays the same, each new
                // message replacing the oldest lines.
                _fileStream.Seek(0, SeekOrigin.Begin);
                foreach (var line in _readLines)
                {
                    _writer!.WriteLine(line);
                }

                _writer!.WriteLine(msg);

                _writer.Flush();
                _fileStream.Flush();
                // Without this, bytes of the old content beyond the rewritten length would remain
                // at the end of the file.
                _fileStream.SetLength(_fileStream.Position);    // Truncate to the rewritten length
            }
        }

        /// <summary>
        /// Leaves the fields pointing at disposed objects; every caller assigns new streams right
        /// after.
        /// </summary>
        private static void FlushAndDisposeStreams()
        {
            _fileStream?.Flush();
            _writer?.Flush();

            _writer?.Dispose();
            _reader?.Dispose();
            _fileStream?.Dispose();
        }

        #region IDisposable Support
        private bool _disposedValue = false;

        /// <summary>
        /// Clears the shared static streams, so disposing any one provider closes the file for all;
        /// the reset date makes the next write reopen it.
        /// </summary>
        internal virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_writer != null)
                    {
                        _writer.Dispose();
                        _writer = null;
                    }
                    if (_reader != null)
                    {
                        _reader.Dispose();
                        _reader = null;
                    }
                    if (_fileStream != null)
                    {
                        _fileStream.Dispose();
                        _fileStream = null;
                    }

                    _lastDateTime = null;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        // Internal ILogger implementation.
        public class FileLogger : ILogger
        {
            private string _categoryName;

            public FileLogger(string categoryName)
            {
                // Keeps only the last segment of names starting with "VideoOS.", so
                // "VideoOS.Installation.Manager.Core.Foo" becomes "Foo"; other names stay whole.
                if (categoryName.StartsWith("VideoOS.", StringComparison.OrdinalIgnoreCase))
                {
                    _categoryName = categoryName.Substring(categoryName.LastIndexOf('.') + 1);
                }
                else
                {
                    _categoryName = categoryName;
                }
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Reads the provider's static level on every call, so level changes apply without
                // recreating loggers.
                return logLevel >= FileLoggerProvider._logLevel;
            }

            public IDisposable? BeginScope<TState>(TState state )
            {
                // No scope (context information) support at present.
                return null;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;

                string formattedMessage = formatter(state, exception);

                // Produces "[ISO 8601 time] [Level] [Category] message", with any exception text
                // on the following lines.
                string message = $"[{DateTime.Now:O}] [{logLevel}] [{_categoryName}] {formattedMessage}";

                if (exception != null)
                {
                    message += Environment.NewLine + exception.ToString();
                }

                FileLoggerProvider.WriteToFile(message);
            }
        }
    }
}
