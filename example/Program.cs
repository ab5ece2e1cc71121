/*
 * Minimal to-do web app that shows how a host wires up the monitor: options are bound from
 * configuration, the interceptor is attached to its DbContext, and the request and dashboard
 * middleware are placed before the endpoints whose queries are captured.
 */
using Microsoft.EntityFrameworkCore;
using SqlCommandMonitor;
using SqlCommandMonitor.Dashboard;
using SqlCommandMonitor.Interceptor;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSqlCommandMonitor(options => builder.Configuration.GetSection("SqlCommandMonitor").Bind(options));
builder.Services.AddSqlCommandMonitorDashboard(options => builder.Configuration.GetSection("SqlCommandMonitorDashboard").Bind(options));
// The factory overload gives access to the service provider, so the singleton interceptor
// registered by AddSqlCommandMonitor can be attached.
builder.Services.AddDbContext<TodoDbContext>((sp, options) => options
    .UseSqlite(builder.Configuration.GetConnectionString("Todos"))
    .AddInterceptors(sp.GetRequiredService<DbCommandMonitorInterceptor>()));

var app = builder.Build();

// DbContext is registered as scoped, so a scope is needed to create the schema at startup.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<TodoDbContext>().Database.EnsureCreated();
}

app.UseSqlCommandMonitor();
app.UseSqlCommandMonitorDashboard();
app.MapStaticAssets();

app.MapGet("/todos", async (TodoDbContext db) => await db.Todos.ToListAsync());

app.MapPost("/todos", async (TodoItem item, TodoDbContext db) =>
{
    db.Todos.Add(item);
    await db.SaveChangesAsync();
    return Results.Created($"/todos/{item.Id}", item);
});

// ExecuteDeleteAsync returns the number of deleted rows; zero means no item had that id.
app.MapDelete("/todos/{id:int}", async (int id, TodoDbContext db) =>
    await db.Todos.Where(t => t.Id == id).ExecuteDeleteAsync() == 0 ? Results.NotFound() : Results.NoContent());

app.Run();

/// <summary>
/// A to-do item of the example app.
/// </summary>
public class TodoItem
{
    public int Id { get; set; }

    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// The example app's database.
/// </summary>
public class TodoDbContext(DbContextOptions<TodoDbContext> options) : DbContext(options)
{
    public DbSet<TodoItem> Todos => Set<TodoItem>();
}
