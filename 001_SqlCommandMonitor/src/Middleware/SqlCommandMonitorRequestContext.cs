using System.Threading;

namespace SqlCommandMonitor.Middleware;

/// <summary>
/// Stores per-request metadata for the SQL Command Monitor observer.
/// Uses AsyncLocal so the value flows through async tasks spawned during a request.
/// </summary>
internal static class SqlCommandMonitorRequestContext
{
    /// <summary>
    /// Each field flows separately, so copies made before a later set keep the older value.
    /// </summary>
    private static readonly AsyncLocal<string?> _requestId = new();
    private static readonly AsyncLocal<string?> _httpRoute = new();

    public static string? RequestId
    {
        get => _requestId.Value;
        set => _requestId.Value = value;
    }

    public static string? HttpRoute
    {
        get => _httpRoute.Value;
        set => _httpRoute.Value = value;
    }

    /// <summary>
    /// Setting null only affects the current async flow; tasks already started keep the values they
    /// captured when they began.
    /// </summary>
    public static void Clear()
    {
        _requestId.Value = null;
        _httpRoute.Value = null;
    }
}
