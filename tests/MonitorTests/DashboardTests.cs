/*
 * Starts the full monitor and dashboard on an ASP.NET Core test server and checks over HTTP that
 * the page lists captured commands and database info. It also checks that Basic auth and its
 * signed cookie guard the page when configured, that responses carry a Content-Security-Policy,
 * and that a disabled dashboard is not served.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor;
using SqlCommandMonitor.Dashboard;

namespace MonitorTests;

public class DashboardTests
{
    private const string DashboardPath = "/sql-command-monitor-dashboard";

    /// <summary>
    /// Each call builds its own host with the monitor, the item database and the dashboard, adds
    /// both middlewares and starts it; the caller disposes it.
    /// </summary>
    private static async Task<WebApplication> StartAsync(Action<DashboardOptions> configure)
    {
        // The dashboard's assembly stands in for a host's entry assembly, so its _Host page is found.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(DashboardOptions).Assembly.GetName().Name
        });
        builder.WebHost.UseTestServer();
        builder.Services.AddSqlCommandMonitor().AddItemDb().AddSqlCommandMonitorDashboard(configure);
        var app = builder.Build();
        app.UseSqlCommandMonitor();
        app.UseSqlCommandMonitorDashboard();
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Credentials go as "user:password", UTF-8 encoded then Base64, in a Basic header; the cookie
    /// is sent under the SqlCommandMonitor name.
    /// </summary>
    private static async Task<HttpResponseMessage> GetAsync(WebApplication app, string path, string? authorization = null, string? cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (authorization is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization)));
        }
        if (cookie is not null)
        {
            request.Headers.Add("Cookie", $"SqlCommandMonitor={cookie}");
        }
        return await app.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task Page_lists_earlier_commands_and_the_database()
    {
        await using var app = await StartAsync(_ => { });
        // The command runs before any page request, so the page must show records already held in
        // the buffer.
        app.Services.CreateItemDb().Database.ExecuteSqlRaw("DELETE FROM Items WHERE Id = 42");
        var connection = app.Services.GetRequiredService<SqliteConnection>();

        var html = await (await GetAsync(app, DashboardPath)).Content.ReadAsStringAsync();

        Assert.Contains("DELETE FROM Items WHERE Id = 42", html);
        Assert.Contains($"Data source: {connection.DataSource}", html);
        Assert.Contains($"Database: {connection.Database}", html);
    }

    [Fact]
    public async Task Basic_auth_issues_a_signed_cookie_when_all_three_values_are_set()
    {
        await using var app = await StartAsync(o => (o.Username, o.Password, o.TokenSalt) = ("admin", "secret", "salt"));

        // Without credentials the answer is 401 with a WWW-Authenticate challenge; a wrong
        // password also gets 401.
        var anonymous = await GetAsync(app, DashboardPath);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.NotEmpty(anonymous.Headers.WwwAuthenticate);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(app, DashboardPath, "admin:wrong")).StatusCode);

        var authorized = await GetAsync(app, DashboardPath, "admin:secret");
        Assert.Equal(HttpStatusCode.OK, authorized.StatusCode);
        // Takes the single Set-Cookie header's value, the text after the first "=" and before the
        // first ";", then undoes its URL escaping.
        var cookie = authorized.Headers.GetValues("Set-Cookie").Single().Split(';')[0].Split('=', 2)[1];
        cookie = Uri.UnescapeDataString(cookie);
        Assert.Equal(HttpStatusCode.OK, (await GetAsync(app, DashboardPath, cookie: cookie)).StatusCode);

        // The same signature with a later expiry must not pass.
        var token = Encoding.UTF8.GetString(Convert.FromBase64String(cookie)).Split('|');
        // The decoded token is a number, a bar and a signature; adding one to the number while
        // keeping the signature must fail.
        var tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{long.Parse(token[0]) + 1}|{token[1]}"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(app, DashboardPath, cookie: tampered)).StatusCode);

        // With a whitespace salt the page opens without credentials, so a blank salt counts as
        // unset.
        await using var open = await StartAsync(o => (o.Username, o.Password, o.TokenSalt) = ("admin", "secret", " "));
        Assert.Equal(HttpStatusCode.OK, (await GetAsync(open, DashboardPath)).StatusCode);
    }

    [Fact]
    public async Task Responses_carry_the_csp_and_the_host_page_is_only_served_under_the_path()
    {
        await using var app = await StartAsync(_ => { });

        Assert.True((await GetAsync(app, DashboardPath)).Headers.Contains("Content-Security-Policy"));
        // The host page answers only under the dashboard path; /_Host itself gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await GetAsync(app, "/_Host")).StatusCode);
    }

    [Fact]
    public async Task Disabled_dashboard_starts_and_is_not_served()
    {
        await using var app = await StartAsync(o => o.Enabled = false);

        Assert.Equal(HttpStatusCode.NotFound, (await GetAsync(app, DashboardPath)).StatusCode);
    }
}
