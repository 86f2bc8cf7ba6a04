namespace ElriTec.Gateway.Agent;

/// <summary>
/// Writes one gateway-yyyyMMdd.log file per UTC day under Gateway:LogPath. Each time a day's file
/// is opened, files older than Gateway:LogRetentionDays are deleted. Logging never throws: a write
/// that fails is dropped.
/// </summary>
public sealed class GatewayFileLoggerProvider(IConfiguration configuration) : ILoggerProvider
{
    private readonly object _sync = new();
    private string? _currentPath;
    private StreamWriter? _writer;

    public ILogger CreateLogger(string categoryName) => new GatewayFileLogger(this, categoryName);

    public void Dispose()
    {
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // Configuration is read on every write, so a changed LogPath applies without a restart; a
        // blank one turns file logging off.
        var logPath = configuration.GetSection("Gateway")["LogPath"];
        if (string.IsNullOrWhiteSpace(logPath))
        {
            return;
        }

        // All loggers share one writer, so opening, rolling over and writing happen under this
        // lock.
        lock (_sync)
        {
            try
            {
                var path = Path.Combine(logPath, $"gateway-{DateTime.UtcNow:yyyyMMdd}.log");
                // The name changes at UTC midnight, which rolls to a new file; a null writer after
                // a failure also reopens.
                if (_writer is null || path != _currentPath)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(logPath);
                    // Sharing ReadWrite and Delete lets other tools read the file and retention
                    // delete it while it is open.
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                    _currentPath = path;
                    // Retention runs only when a file is opened: the first write after start, at
                    // each day change, and after a failed write.
                    DeleteExpiredLogs(logPath, path);
                }

                _writer.WriteLine($"{DateTimeOffset.UtcNow:O} [{level}] {category}: {message}");
                if (exception is not null)
                {
                    _writer.WriteLine(exception);
                }
            }
            catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException)
            {
                // The next write tries to open the file again.
                _writer = null;
            }
        }
    }

    private void DeleteExpiredLogs(string logPath, string currentPath)
    {
        // Missing or non-numeric values mean 14 days. Age is taken from each file's last write
        // time, not the date in its name.
        var retentionDays = int.TryParse(configuration.GetSection("Gateway")["LogRetentionDays"], out var days) ? days : 14;
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var file in Directory.EnumerateFiles(logPath, "gateway-*.log"))
        {
            if (file != currentPath && File.GetLastWriteTimeUtc(file) < cutoff)
            {
                File.Delete(file);
            }
        }
    }

    private sealed class GatewayFileLogger(GatewayFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(logLevel, category, formatter(state, exception), exception);
            }
        }
    }
}
