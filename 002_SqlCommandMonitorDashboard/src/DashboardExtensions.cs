/*
 * Adds a Blazor and Razor Pages dashboard under a configurable path and can protect it with HTTP
 * Basic credentials. AddSqlCommandMonitorDashboard builds DashboardOptions and registers them as a
 * singleton, along with the page, component and refresh services. UseSqlCommandMonitorDashboard
 * reads that singleton back, so the Add call must run first. When auth is enabled, a key derived
 * once from the password signs an expiry-stamped cookie, and requests that carry a valid cookie
 * skip the Basic prompt. A second middleware adds a Content-Security-Policy header before the hub,
 * the pages and a catch-all route are mapped.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor.Dashboard.Services.MonitorDataRefresh;
using System.Security.Cryptography;
using System.Text;

namespace SqlCommandMonitor.Dashboard;

public static class DashboardExtensions
{
    /// <summary>
    /// Shared by every request. It is set only when auth is enabled and otherwise stays null, which
    /// turns off the cookie fast path.
    /// </summary>
    static byte[] _cachedKey;

    public static IServiceCollection AddSqlCommandMonitorDashboard(this IServiceCollection services, Action<DashboardOptions> configure = null)
    {
        var options = new DashboardOptions();
        configure?.Invoke(options);
        // Registered even when the dashboard is disabled, so UseSqlCommandMonitorDashboard can
        // resolve it and return early.
        services.AddSingleton(options);
        if (!options.Enabled)
            return services;

        services.AddRazorPages();
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddScoped<IMonitorDataRefreshService, MonitorDataRefreshService>();

        return services;
    }

    public static IApplicationBuilder UseSqlCommandMonitorDashboard(this IApplicationBuilder app)
    {
        var options = app.ApplicationServices.GetRequiredService<DashboardOptions>();
        if (!options.Enabled)
            return app;

        // With "/dash/" trimmed to "/dash", the segment check matches and the fallback pattern
        // gets no double slash.
        var path = options.Path.TrimEnd('/');
        var cookieName = options.CookieName;
        var tokenValidity = TimeSpan.FromHours(8);

        if (options.IsAuthEnabled)
            _cachedKey = DeriveKey(options.Password, options.TokenSalt);

        app.UseRouting();

        // Basic auth middleware — runs only when Username + Password + TokenSalt are all set
        app.Use(async (context, next) =>
        {
            // StartsWithSegments compares whole segments: with path "/dash", "/dash/x" is gated
            // but "/dashboard" passes through untouched.
            if (!options.IsAuthEnabled || !context.Request.Path.StartsWithSegments(path))
            {
                await next();
                return;
            }

            // Fast path: valid cookie satisfies every request in the session without prompting
            if (_cachedKey is not null &&
                context.Request.Cookies.TryGetValue(cookieName, out var cookie) &&
                ValidatePersistentToken(cookie, _cachedKey))
            {
                await next();
                return;
            }

            var authHeader = context.Request.Headers.Authorization.FirstOrDefault();
            var authorized = false;

            if (!string.IsNullOrWhiteSpace(authHeader) && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var encoded = authHeader["Basic ".Length..].Trim();
                    // Malformed base64 throws FormatException here; the empty catch below leaves
                    // authorized false, so the request gets a 401.
                    var bytes = Convert.FromBase64String(encoded);
                    // The limit of 2 keeps later colons in the password: "admin:a:b" yields user
                    // "admin" and password "a:b".
                    var credentials = Encoding.UTF8.GetString(bytes).Split(':', 2);
                    if (credentials.Length == 2)
                    {
                        // FixedTimeEquals returns false when the byte lengths differ, so a
                        // wrong-length name simply fails.
                        var userMatch = CryptographicOperations.FixedTimeEquals(
                            Encoding.UTF8.GetBytes(credentials[0]), Encoding.UTF8.GetBytes(options.Username));
                        var passMatch = CryptographicOperations.FixedTimeEquals(
                            Encoding.UTF8.GetBytes(credentials[1]), Encoding.UTF8.GetBytes(options.Password));
                        // Both comparisons have already run, so a correct username alone never
                        // changes the path taken.
                        authorized = userMatch & passMatch;
                    }
                }
                catch { }
            }

            if (authorized)
            {
                // Issue a signed token for tokenValidity hours. The browser sends this cookie
                // with every subsequent request in the session — including Blazor WebSocket
                // upgrades — so HTTP Basic never needs to be sent again within token validity.
                var token = CreatePersistentToken(_cachedKey!, tokenValidity);
                context.Response.Cookies.Append(cookieName, token, new CookieOptions
                {
                    HttpOnly = true,
                    Secure = context.Request.IsHttps,
                    SameSite = SameSiteMode.Strict,
                    IsEssential = true,
                    Expires = DateTimeOffset.UtcNow.Add(tokenValidity)
                });
                await next();
                return;
            }

            // This challenge header makes browsers show their credential dialog and retry with an
            // Authorization header.
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"SQL Command Monitor\"";
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Unauthorized");
        });

        // Security headers middleware
        app.Use(async (context, next) =>
        {
            // TryAdd keeps any policy that earlier middleware already set. The connect-src entry
            // allows the WebSocket connection that the Blazor circuit uses.
            context.Response.Headers.TryAdd("Content-Security-Policy",
                "default-src 'self'; " +
                "script-src 'self' 'unsafe-inline'; " +
                "style-src 'self' 'unsafe-inline'; " +
                "img-src 'self' data:; " +
                "font-src 'self' data:; " +
                "connect-src 'self' ws: wss:;");
            await next();
        });

        app.UseEndpoints(endpoints =>
        {
            // Endpoints allow anonymous access because the cookie and Basic middleware above
            // decides access for the dashboard path.
            endpoints.MapBlazorHub().AllowAnonymous();
            endpoints.MapRazorPages().AllowAnonymous();
            // Any deeper client route under the path renders /_Host, so the Blazor router resolves
            // it.
            endpoints.MapFallbackToPage(path + "/{*clientroutes}", "/_Host").AllowAnonymous();
        });

        return app;
    }

    /// <summary>
    /// PBKDF2-SHA256 with 100000 iterations gives a 32-byte key. The same password and salt always
    /// give the same key, so issued cookies still validate after a restart if the settings are
    /// unchanged.
    /// </summary>
    static byte[] DeriveKey(string password, string tokenSalt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(tokenSalt), 100000, HashAlgorithmName.SHA256, 32);

    // Format: base64( "{expiryUnixSeconds}|{base64(HMAC-SHA256(key, expiryUnixSeconds))}" )
    static string CreatePersistentToken(byte[] key, TimeSpan validFor)
    {
        // For example, issued at Unix second 1000 with 8 hours, the expiry is 1000 + 28800 =
        // 29800, and that text is what gets signed.
        var expiry = DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds();
        var expiryBytes = Encoding.UTF8.GetBytes(expiry.ToString());
        using var hmac = new HMACSHA256(key);
        var sig = hmac.ComputeHash(expiryBytes);
        // The outer base64 wraps the "29800|sig" text into a single cookie-friendly value.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes($"{expiry}|{Convert.ToBase64String(sig)}"));
    }

    static bool ValidatePersistentToken(string token, byte[] key)
    {
        // Any decoding or parsing exception falls to the catch and counts as invalid, so a bad
        // cookie just leads on to the Basic check.
        try
        {
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(token));
            var idx = decoded.IndexOf('|');
            if (idx < 0) return false;

            var expiryStr = decoded[..idx];
            var sigBase64 = decoded[(idx + 1)..];

            if (!long.TryParse(expiryStr, out var expiry)) return false;
            // Expiry is checked before the signature. A token stays accepted through its expiry
            // second itself.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expiry) return false;

            var incomingSig = Convert.FromBase64String(sigBase64);
            using var hmac = new HMACSHA256(key);
            // The HMAC is computed over the received text, not the parsed number, so "029800" does
            // not match a signature made for "29800".
            var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(expiryStr));
            return CryptographicOperations.FixedTimeEquals(incomingSig, expected);
        }
        catch { return false; }
    }
}


public class DashboardOptions
{
    public bool Enabled { get; set; } = true; // Default: enabled
    public string ProxyPrefix { get; set; }
    public string Path { get; set; } = "/sql-command-monitor-dashboard";
    public string Username { get; set; }
    public string Password { get; set; }
    public string TokenSalt { get; set; }
    public string CookieName { get; set; } = "SqlCommandMonitor";

    /// <summary>
    /// All three values must be non-blank. If any one is missing, auth is off and the dashboard
    /// path is served without credentials.
    /// </summary>
    public bool IsAuthEnabled => !string.IsNullOrWhiteSpace(Username)
                              && !string.IsNullOrWhiteSpace(Password)
                              && !string.IsNullOrWhiteSpace(TokenSalt);
}
