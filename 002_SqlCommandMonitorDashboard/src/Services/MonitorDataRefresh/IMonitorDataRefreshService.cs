using SqlCommandMonitor.Dashboard.Models;

namespace SqlCommandMonitor.Dashboard.Services.MonitorDataRefresh;

/// <summary>
/// Reads the monitor's buffer for the dashboard.
/// </summary>
internal interface IMonitorDataRefreshService
{
    /// <summary>
    /// The data source of the monitored connection, or <c>null</c> when not yet known.
    /// </summary>
    string DataSource { get; }

    /// <summary>
    /// The database of the monitored connection, or <c>null</c> when not yet known.
    /// </summary>
    string Database { get; }

    /// <summary>
    /// Returns the records currently held, newest first.
    /// </summary>
    IReadOnlyList<MonitorDataDto> GetMonitorData();
}
