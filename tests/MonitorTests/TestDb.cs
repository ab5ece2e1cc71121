/*
 * Gives the tests an item model and a DbContext wired to the monitor's interceptor on one shared
 * in-memory SQLite connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor.Interceptor;

namespace MonitorTests;

public class Item
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

public class ItemDbContext(DbContextOptions<ItemDbContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}

/// <summary>
/// Attaches the monitor's interceptor to a DbContext on an open in-memory SQLite connection, as a host does.
/// </summary>
public static class TestDb
{
    public static IServiceCollection AddItemDb(this IServiceCollection services)
    {
        // An in-memory SQLite database lives only while its connection is open, so one opened
        // connection shared by every context keeps the data across scopes. It is also registered
        // so tests can read its DataSource and Database.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        services.AddSingleton(connection);
        return services.AddDbContext<ItemDbContext>((sp, o) => o
            .UseSqlite(connection)
            .AddInterceptors(sp.GetRequiredService<DbCommandMonitorInterceptor>()));
    }

    public static ItemDbContext CreateItemDb(this IServiceProvider services)
    {
        var db = services.CreateScope().ServiceProvider.GetRequiredService<ItemDbContext>();
        db.Database.EnsureCreated();
        return db;
    }
}
