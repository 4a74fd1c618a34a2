namespace GalteNo.Installation.Logging;

using System.Text;

using Microsoft.Extensions.Logging;

// Writes each line, tagged with the process tag, into the launcher's day file. Information is the floor.
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _processTag;
    private readonly object _gate = new();

    public FileLoggerProvider(string processTag)
    {
        _processTag = processTag;
        // Old files are pruned once per provider, keeping two weeks of day files.
        LauncherLog.DeleteOlderThan(14);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        // The file is opened and closed around every write, so there is nothing to release.
    }

    // Opened and closed around each event, shared for reading and writing with other processes.
    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var builder = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(" [")
            .Append(level.ToString()[..3].ToUpperInvariant())
            .Append("] [")
            .Append(_processTag)
            .Append("] ")
            .Append(category.Split('.').Last())
            .Append(": ")
            .Append(message);

        if (exception is not null)
        {
            builder.AppendLine().Append(exception);
        }

        builder.AppendLine();

        // The lock orders writes within this process; across processes, appends rely on ReadWrite
        // sharing.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(LauncherLog.Folder);
                using var file = new FileStream(
                    LauncherLog.TodayFile,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                // No BOM, so appending to an existing file never inserts a byte order mark
                // mid-file.
                using var writer = new StreamWriter(file, new UTF8Encoding(false));
                writer.Write(builder.ToString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Losing a line beats losing the host: disk full, a read-only redirected profile,
                // or an antivirus lock all land here.
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; returning null is allowed by the ILogger contract.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            owner.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
