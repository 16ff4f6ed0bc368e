using System.Globalization;

namespace Bootstrap;

/// <summary>
/// Adds a file logger that writes one timestamped entry per log call to a daily file in the log
/// directory: "Logging:Directory" when set, otherwise "logs" in the data folder.
/// </summary>
public static class LoggingBootstrap
{
    internal const string TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";
    internal const string FilePattern = "dbutil-*.log";

    private static string? _logDirectory;

    public static string? GetLogDirectory() => _logDirectory;

    public static void ConfigureFileLogging(WebApplicationBuilder builder)
    {
        try
        {
            string directory = builder.Configuration["Logging:Directory"] is { Length: > 0 } configured
                ? configured
                : Path.Combine(DataFolderLocator.Resolve(), "logs");
            Directory.CreateDirectory(directory);
            _logDirectory = directory;
            builder.Logging.AddProvider(new FileLoggerProvider(directory));
        }
        catch (Exception ex)
        {
            // The API still runs without a log file; the diagnostics endpoint then reports none.
            _logDirectory = null;
            Console.Error.WriteLine($"File logging disabled: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps the day's file open for appending (shared for reading, so LogTail can read it) and
    /// moves to a new file when the date changes.
    /// </summary>
    private sealed class FileLoggerProvider(string directory) : ILoggerProvider
    {
        private readonly object _gate = new();
        private string? _path;
        private StreamWriter? _writer;

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
            lock (_gate) _writer?.Dispose();
        }

        internal void Write(string entry)
        {
            string path = Path.Combine(directory, FilePattern.Replace("*", DateTimeOffset.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
            lock (_gate)
            {
                if (path != _path)
                {
                    _writer?.Dispose();
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    _path = path;
                }
                _writer!.Write(entry);
            }
        }

        private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                string text = $"{DateTimeOffset.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture)} [{logLevel}] {category}: {formatter(state, exception)}";
                if (exception != null) text += Environment.NewLine + exception;
                try { provider.Write(text + Environment.NewLine); } catch (IOException) { }
            }
        }
    }
}
