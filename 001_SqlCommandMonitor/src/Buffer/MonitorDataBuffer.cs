using SqlCommandMonitor.Models;

namespace SqlCommandMonitor.Buffer;

/// <summary>
/// In-memory, thread-safe buffer of the most recent <see cref="Capacity"/> records.
/// </summary>
public sealed class MonitorDataBuffer : IMonitorDataBuffer
{
    /// <summary>
    /// The number of records held; the oldest is dropped first.
    /// </summary>
    public const int Capacity = 1000;

    private readonly Queue<MonitorData> _records = new();

    private readonly Lock _lock = new();

    /// <inheritdoc />
    public string? DataSource { get; private set; }

    /// <inheritdoc />
    public string? Database { get; private set; }

    /// <inheritdoc />
    public void Add(MonitorData monitorData)
    {
        lock (_lock)
        {
            if (_records.Count == Capacity)
            {
                _records.Dequeue();
            }

            _records.Enqueue(monitorData);
        }
    }

    /// <inheritdoc />
    public void SetDatabaseInfo(string? dataSource, string? database)
    {
        DataSource = dataSource;
        Database = database;
    }

    /// <inheritdoc />
    public IReadOnlyList<MonitorData> GetSnapshot()
    {
        lock (_lock)
        {
            return _records.ToArray();
        }
    }
}
