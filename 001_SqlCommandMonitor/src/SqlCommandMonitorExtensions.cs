using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor.Buffer;
using SqlCommandMonitor.Configuration;
using SqlCommandMonitor.Interceptor;
using SqlCommandMonitor.Logger;
using SqlCommandMonitor.Middleware;

namespace SqlCommandMonitor;

/// <summary>
/// Registers the SQL Command Monitor in an ASP.NET Core app.
/// </summary>
public static class SqlCommandMonitorExtensions
{
    /// <summary>
    /// Registers the options, the shared buffer, the logger and the <see cref="DbCommandMonitorInterceptor"/>,
    /// which the host attaches in AddDbContext.
    /// </summary>
    public static IServiceCollection AddSqlCommandMonitor(this IServiceCollection services, Action<SqlCommandMonitorOptions>? configure = null)
    {
        services.Configure(configure ?? (_ => { }));
        services.AddSingleton<IMonitorDataBuffer, MonitorDataBuffer>();
        services.AddSingleton<IMonitorDataLogger, MonitorDataLogger>();
        services.AddSingleton<DbCommandMonitorInterceptor>();

        return services;
    }

    /// <summary>
    /// Adds the middleware that attaches the current request's id and route to captured commands.
    /// </summary>
    public static IApplicationBuilder UseSqlCommandMonitor(this IApplicationBuilder app) =>
        app.UseMiddleware<SqlCommandMonitorRequestMiddleware>();
}
