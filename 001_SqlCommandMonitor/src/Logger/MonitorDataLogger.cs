/*
 * Writes one multi-line log entry per MonitorData. The level depends on the duration rounded to
 * whole milliseconds: Warning at or above WarningThresholdMs, and Debug below it. Entries below
 * the configured minimum level are dropped, so for example a minimum of Information keeps only
 * slow commands.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SqlCommandMonitor.Configuration;
using SqlCommandMonitor.Models;

namespace SqlCommandMonitor.Logger;

/// <summary>
/// Logger service for logging monitoring data.
/// </summary>
public sealed class MonitorDataLogger : IMonitorDataLogger
{
    private readonly ILogger<MonitorDataLogger> _logger;

    private readonly int _warningThresholdMs;

    private readonly LogLevel _minimumLogLevel;

    private static readonly string _indent = new string(' ', 6);
    /// <summary>
    /// Its 13 spaces match the length of "SQL command: ", so continuation lines of the SQL text
    /// line up under its first line.
    /// </summary>
    private static readonly string _sqlIndent = new string(' ', 13);

    public MonitorDataLogger(ILogger<MonitorDataLogger> logger, IOptions<SqlCommandMonitorOptions> options)
    {
        _logger = logger;
        _warningThresholdMs = options.Value.WarningThresholdMs;
        _minimumLogLevel = options.Value.MinimumLogLevel;
    }

    /// <inheritdoc />
    public void Log(MonitorData monitorData)
    {
        if (monitorData == null)
        {
            return;
        }

        // For example, 249.5 rounds to 250, so with a threshold of 250 the entry becomes a
        // Warning.
        var durationMs = Math.Round(monitorData.DurationMs, 0, MidpointRounding.AwayFromZero);

        var logLevel = durationMs >= _warningThresholdMs
            ? LogLevel.Warning
            : LogLevel.Debug;

        var isEnabled = logLevel >= _minimumLogLevel;

        if (!isEnabled)
        {
            return;
        }

        // Doubled braces leave named placeholders in the template for structured logging. Null
        // values are shown as "N/A", and only CRLF line breaks in the SQL get the extra indent.
        _logger.Log(logLevel,
            $"Timestamp: {{Timestamp}}\n{_indent}" +
            $"Request ID: {{RequestId}}\n{_indent}" +
            $"HTTP route: {{HttpRoute}}\n{_indent}" +
            $"Calling method: {{CallingMethod}}\n{_indent}" +
            $"Source file line: {{SourceFileLine}}\n{_indent}" +
            $"Affected rows: {{AffectedRows}}\n{_indent}" +
            $"Read rows: {{ReadRows}}\n{_indent}" +
            $"Duration (ms): {{DurationMs}}\n{_indent}" +
            $"SQL command: {{SqlCommand}}",
            monitorData.Timestamp,
            monitorData.RequestId?.ToString() ?? "N/A",
            monitorData.HttpRoute ?? "N/A",
            monitorData.CallingMethod ?? "N/A",
            monitorData.SourceFileLine ?? "N/A",
            monitorData.AffectedRows.HasValue ? monitorData.AffectedRows : "N/A",
            monitorData.ReadRows.HasValue ? monitorData.ReadRows : "N/A",
            durationMs,
            monitorData.SqlCommand.Replace("\r\n", "\r\n" + _sqlIndent).TrimEnd());
    }
}
