/*
 * Checks that a raw query read through a data reader is recorded as a write when any statement in
 * it mutates, even after leading comments or a preceding SELECT.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlCommandMonitor;
using SqlCommandMonitor.Buffer;

namespace MonitorTests;

public class MutationRuleTests
{
    [Theory]
    [InlineData("SELECT Id AS Value FROM Items", false)]
    [InlineData("/* block */ -- line\n DELETE FROM Items WHERE Id = 1 RETURNING Id AS Value", true)]
    [InlineData("SELECT 1 AS Value; DELETE FROM Items WHERE Id = 2 RETURNING Id AS Value", true)]
    public void A_reader_counts_as_mutation_when_any_statement_mutates(string sql, bool mutation)
    {
        using var services = new ServiceCollection().AddLogging().AddSqlCommandMonitor().AddItemDb().BuildServiceProvider();
        var db = services.CreateItemDb();
        // Two rows give the plain SELECT a read count of 2.
        db.Database.ExecuteSqlRaw("INSERT INTO Items (Name) VALUES ('a'), ('b')");

        // SqlQueryRaw<int> maps a column named Value, hence the aliases.
        var rows = db.Database.SqlQueryRaw<int>(sql).ToList();

        var record = services.GetRequiredService<IMonitorDataBuffer>().GetSnapshot()[^1];
        Assert.Equal(sql, record.SqlCommand.TrimEnd());
        Assert.Equal(mutation, record.AffectedRows.HasValue);
        Assert.Equal(mutation ? null : rows.Count, record.ReadRows);
    }
}
