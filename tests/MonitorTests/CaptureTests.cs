/*
 * Runs EF Core reads, writes and a failing command against the in-memory item database and checks
 * what the interceptor adds to the buffer, each time reading the newest record. It also checks the
 * stored database info and that nothing is recorded when Enabled is false.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor;
using SqlCommandMonitor.Buffer;

namespace MonitorTests;

public class CaptureTests
{
    private static ServiceProvider Build(bool enabled) => new ServiceCollection()
        .AddLogging()
        .AddSqlCommandMonitor(o => o.Enabled = enabled)
        .AddItemDb()
        .BuildServiceProvider();

    /// <summary>
    /// CallerLineNumber fills in the line of the call site, so calling this on the same line as a
    /// query gives that query's line.
    /// </summary>
    private static int Line([CallerLineNumber] int line = 0) => line;

    private static (int Count, int Line) CountItems(ItemDbContext db) => (db.Items.Count(), Line());

    [Fact]
    public async Task Records_reads_writes_and_caller_but_not_failures()
    {
        using var services = Build(enabled: true);
        var buffer = services.GetRequiredService<IMonitorDataBuffer>();
        var db = services.CreateItemDb();

        db.Items.AddRange(new Item { Name = "a" }, new Item { Name = "b" });
        db.SaveChanges();
        var insert = buffer.GetSnapshot()[^1];
        Assert.StartsWith("INSERT", insert.SqlCommand);
        Assert.Equal(1, insert.AffectedRows);

        // Both statements share this line so that Line() matches the awaited query; SourceFileLine
        // is expected as the type's full name, a colon and that line.
        var items = await db.Items.AsNoTracking().ToListAsync(); var line = Line();
        var read = buffer.GetSnapshot()[^1];
        Assert.StartsWith("SELECT", read.SqlCommand);
        Assert.Equal(2, read.ReadRows);
        Assert.Null(read.AffectedRows);
        Assert.Equal(nameof(Records_reads_writes_and_caller_but_not_failures), read.CallingMethod);
        Assert.Equal($"{typeof(CaptureTests).FullName}:{line}", read.SourceFileLine);

        // When the query runs through a helper, the recorded calling method is the helper, not the
        // test that called it.
        var (_, syncLine) = CountItems(db);
        var counted = buffer.GetSnapshot()[^1];
        Assert.Equal(nameof(CountItems), counted.CallingMethod);
        Assert.Equal($"{typeof(CaptureTests).FullName}:{syncLine}", counted.SourceFileLine);

        // A plain UPDATE over both rows is a write: two affected rows and no read count.
        db.Database.ExecuteSqlRaw("UPDATE Items SET Name = 'c'");
        var update = buffer.GetSnapshot()[^1];
        Assert.Equal(2, update.AffectedRows);
        Assert.Null(update.ReadRows);

        var count = buffer.GetSnapshot().Count;
        // The command fails on a missing table, so it throws and the buffer count stays the same.
        Assert.Throws<SqliteException>(() => db.Database.ExecuteSqlRaw("UPDATE Missing SET Name = 'c'"));
        Assert.Equal(count, buffer.GetSnapshot().Count);

        var connection = services.GetRequiredService<SqliteConnection>();
        Assert.Equal(connection.DataSource, buffer.DataSource);
        Assert.Equal(connection.Database, buffer.Database);
    }

    [Fact]
    public async Task Records_nothing_when_disabled()
    {
        using var services = Build(enabled: false);
        var db = services.CreateItemDb();
        db.Items.Add(new Item { Name = "a" });
        await db.SaveChangesAsync();
        await db.Items.ToListAsync();

        Assert.Empty(services.GetRequiredService<IMonitorDataBuffer>().GetSnapshot());
    }
}
