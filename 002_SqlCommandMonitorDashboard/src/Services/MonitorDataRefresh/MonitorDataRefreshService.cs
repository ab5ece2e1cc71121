/*
 * Gives the dashboard a read-only view of the shared buffer. Database info passes straight
 * through. Each GetMonitorData call takes a fresh snapshot, which is oldest first, and reverses it
 * so the newest record leads. It then copies every field into a new list of DTOs, so later adds
 * never change a list already returned.
 */
using SqlCommandMonitor.Buffer;
using SqlCommandMonitor.Dashboard.Models;

namespace SqlCommandMonitor.Dashboard.Services.MonitorDataRefresh;

/// <summary>
/// Maps the records of the shared <see cref="IMonitorDataBuffer"/> into <see cref="MonitorDataDto"/>.
/// </summary>
internal sealed class MonitorDataRefreshService : IMonitorDataRefreshService
{
    /// <summary>
    /// When resolved from the same container as the monitor, this is the singleton buffer that the
    /// interceptor fills.
    /// </summary>
    private readonly IMonitorDataBuffer _buffer;

    public MonitorDataRefreshService(IMonitorDataBuffer buffer)
    {
        _buffer = buffer;
    }

    /// <inheritdoc />
    public string DataSource => _buffer.DataSource;

    /// <inheritdoc />
    public string Database => _buffer.Database;

    /// <inheritdoc />
    public IReadOnlyList<MonitorDataDto> GetMonitorData() =>
        _buffer.GetSnapshot()
            .Reverse()
            .Select(monitorData => new MonitorDataDto
            {
                Timestamp = monitorData.Timestamp,
                SqlCommand = monitorData.SqlCommand,
                RequestId = monitorData.RequestId,
                HttpRoute = monitorData.HttpRoute,
                CallingMethod = monitorData.CallingMethod,
                SourceFileLine = monitorData.SourceFileLine,
                AffectedRows = monitorData.AffectedRows,
                ReadRows = monitorData.ReadRows,
                DurationMs = monitorData.DurationMs
            })
            .ToList();
}
