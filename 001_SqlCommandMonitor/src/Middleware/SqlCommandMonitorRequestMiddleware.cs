using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace SqlCommandMonitor.Middleware;

/// <summary>
/// Captures the current HTTP request's identifier and its method and path into
/// <see cref="SqlCommandMonitorRequestContext"/> so the SQL Command Monitor observer can
/// attach them to every captured SQL command.
/// </summary>
internal sealed class SqlCommandMonitorRequestMiddleware
{
    private readonly RequestDelegate _next;

    public SqlCommandMonitorRequestMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Both values are set before awaiting the pipeline so that every SQL command run by later
        // middleware and handlers sees them.
        SqlCommandMonitorRequestContext.RequestId = context.TraceIdentifier;
        SqlCommandMonitorRequestContext.HttpRoute =
            $"{context.Request.Method} {context.Request.Path}";

        try
        {
            await _next(context);
        }
        finally
        {
            // Clearing in finally keeps the values from reaching other work on this flow, even
            // when the pipeline throws.
            SqlCommandMonitorRequestContext.Clear();
        }
    }
}
