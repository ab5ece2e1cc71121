using SqlCommandMonitor.Models;

namespace SqlCommandMonitor.Logger;

/// <summary>
/// Logs monitored SQL command executions.
/// </summary>
public interface IMonitorDataLogger
{
    /// <summary>
    /// Logs one monitored SQL command execution.
    /// </summary>
    void Log(MonitorData monitorData);
}
