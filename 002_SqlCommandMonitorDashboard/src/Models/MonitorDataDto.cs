/*
 * Holds one captured SQL command with its timestamp, optional request and caller context, row
 * counts and duration, as a plain mutable property bag.
 */
namespace SqlCommandMonitor.Dashboard.Models;

internal sealed class MonitorDataDto
{
    public DateTimeOffset Timestamp
    {
        get; set;
    }

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string SqlCommand
    {
        get; set;
    } = string.Empty;

    public string? RequestId
    {
        get; set;
    }

    public string? HttpRoute
    {
        get; set;
    }

    public string? CallingMethod
    {
        get; set;
    }

    public string? SourceFileLine
    {
        get; set;
    }

    /// <summary>
    /// Nullable, so a missing count stays distinct from zero, whereas DurationMs defaults to 0.
    /// </summary>
    public int? AffectedRows
    {
        get; set;
    }

    public int? ReadRows
    {
        get; set;
    }

    public double DurationMs
    {
        get; set;
    }
}
