namespace SqlCommandMonitor.Models;

/// <summary>
/// Represents details of a monitored SQL command execution.
/// </summary>
public sealed class MonitorData
{
    /// <summary>
    /// The unique identifier of the associated HTTP request, or <c>null</c> when the source is unavailable.
    /// </summary>
    public string? RequestId { get; init; }

    /// <summary>
    /// The matched HTTP route template (e.g. <c>api/weather/{id}</c>), or <c>null</c>
    /// when the command ran outside an HTTP request.
    /// </summary>
    public string? HttpRoute { get; set; }

    /// <summary>
    /// The name of the method that executed the SQL command, or <c>null</c> when unknown.
    /// </summary>
    public string? CallingMethod { get; set; }

    /// <summary>
    /// The source file and line number where the SQL command originated, or <c>null</c> when unknown.
    /// </summary>
    public string? SourceFileLine { get; set; }

    /// <summary>
    /// The SQL command text.
    /// </summary>
    public string SqlCommand { get; init; } = string.Empty;

    /// <summary>
    /// Timestamp when the SQL command execution ended.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Database rows affected by the SQL command, or <c>null</c> for non-DML commands (e.g. SELECT).
    /// </summary>
    public int? AffectedRows { get; init; }

    /// <summary>
    /// Rows returned from the reader for SELECT queries, or <c>null</c> if not tracked.
    /// </summary>
    public int? ReadRows { get; set; }

    /// <summary>
    /// Duration of the execution in milliseconds.
    /// </summary>
    public double DurationMs { get; init; }
}
