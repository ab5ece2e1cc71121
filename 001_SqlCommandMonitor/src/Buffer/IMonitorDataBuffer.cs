using SqlCommandMonitor.Models;

namespace SqlCommandMonitor.Buffer;

/// <summary>
/// Holds the most recent monitored SQL command executions and the database they ran against.
/// </summary>
public interface IMonitorDataBuffer
{
    /// <summary>
    /// The data source of the monitored connection, or <c>null</c> when not yet known.
    /// </summary>
    string? DataSource { get; }

    /// <summary>
    /// The database of the monitored connection, or <c>null</c> when not yet known.
    /// </summary>
    string? Database { get; }

    /// <summary>
    /// Adds a record, dropping the oldest one when the buffer is full.
    /// </summary>
    void Add(MonitorData monitorData);

    /// <summary>
    /// Keeps the data source and database of the monitored connection.
    /// </summary>
    void SetDatabaseInfo(string? dataSource, string? database);

    /// <summary>
    /// Returns a copy of the records held, oldest first.
    /// </summary>
    IReadOnlyList<MonitorData> GetSnapshot();
}
