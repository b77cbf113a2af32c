/*
 * Writes log entries from every category into one file. Each FileLogger forwards to its provider,
 * which formats a timestamped line and appends it under a lock.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace DashboardCapture.Services;

/// <summary>
/// Appends log entries to directory/name.log, one line each, in the format Program writes its own lines.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _filePath;
    private readonly LogLevel _minimumLevel;
    private readonly object _gate = new();

    public FileLoggerProvider(string directory, string name, LogLevel minimumLevel)
    {
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, name + ".log");
        _minimumLevel = minimumLevel;
    }

    /// <summary>
    /// Each category gets its own logger, but the category name is dropped, so all loggers share
    /// one file and one lock.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new FileLogger(this);

    /// <summary>
    /// There is nothing to release: every write opens and closes the file itself.
    /// </summary>
    public void Dispose()
    {
    }

    private void Write(LogLevel level, string message, Exception? exception)
    {
        // Each line holds local time with milliseconds and UTC offset, then the level name, as in
        // "[Warning] text". An exception follows on its own line through ToString.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}";
        if (exception != null)
        {
            line += Environment.NewLine + exception;
        }

        lock (_gate)
        {
            File.AppendAllText(_filePath, line + Environment.NewLine, Encoding.UTF8);
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;

        public FileLogger(FileLoggerProvider provider)
        {
            _provider = provider;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None never logs. A minimum of Warning skips Information and Debug, and a minimum of None
        /// disables every level.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _provider._minimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                _provider.Write(logLevel, formatter(state, exception), exception);
            }
        }
    }
}
