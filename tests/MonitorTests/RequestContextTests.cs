/*
 * Runs one query inside an HTTP request and one outside, and checks that only the first carries
 * the request id and route.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor;
using SqlCommandMonitor.Buffer;

namespace MonitorTests;

public class RequestContextTests
{
    [Fact]
    public async Task Commands_carry_the_request_id_and_route_only_inside_a_request()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSqlCommandMonitor().AddItemDb();
        await using var app = builder.Build();
        app.UseSqlCommandMonitor();
        // The endpoint returns its TraceIdentifier, which the recorded RequestId must equal.
        app.MapGet("/path", async (HttpContext context, ItemDbContext db) =>
        {
            await db.Items.ToListAsync();
            return context.TraceIdentifier;
        });
        await app.StartAsync();
        var db = app.Services.CreateItemDb();
        var buffer = app.Services.GetRequiredService<IMonitorDataBuffer>();

        var requestId = await app.GetTestClient().GetStringAsync("/path");
        var inside = buffer.GetSnapshot()[^1];
        Assert.Equal(requestId, inside.RequestId);
        // The route is recorded as the method, a space and the path.
        Assert.Equal("GET /path", inside.HttpRoute);

        // This context comes from a scope of the app's services, not from a request, so both
        // fields are null.
        await db.Items.ToListAsync();
        var outside = buffer.GetSnapshot()[^1];
        Assert.Null(outside.RequestId);
        Assert.Null(outside.HttpRoute);
    }
}
