using Microsoft.Extensions.Logging;

namespace SqlCommandMonitor.Configuration;

/// <summary>
/// Options of the SQL Command Monitor.
/// </summary>
public sealed class SqlCommandMonitorOptions
{
    /// <summary>
    /// When false, no command is recorded or logged.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Commands that take at least this many milliseconds are logged as Warning, others as Debug.
    /// </summary>
    public int WarningThresholdMs { get; set; } = 500;

    /// <summary>
    /// Entries below this level are not logged.
    /// </summary>
    public LogLevel MinimumLogLevel { get; set; } = LogLevel.Debug;
}
