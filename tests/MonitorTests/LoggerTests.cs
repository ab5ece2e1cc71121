/*
 * Checks which log levels the monitor's logger picks for given durations, using a provider that
 * records only each entry's level.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SqlCommandMonitor;
using SqlCommandMonitor.Logger;
using SqlCommandMonitor.Models;

namespace MonitorTests;

public class LoggerTests
{
    /// <summary>
    /// Acts as both provider and logger, so every category writes into the same Levels list.
    /// </summary>
    private sealed class CapturingProvider : ILoggerProvider, ILogger
    {
        public List<LogLevel> Levels { get; } = new();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Levels.Add(logLevel);

        public void Dispose() { }
    }

    private static List<LogLevel> LogDurations(LogLevel minimumLogLevel, params double[] durations)
    {
        var provider = new CapturingProvider();
        // The framework minimum is Trace, so only the monitor's MinimumLogLevel filters entries;
        // the default WarningThresholdMs of 500 applies.
        using var services = new ServiceCollection()
            .AddLogging(b => b.AddProvider(provider).SetMinimumLevel(LogLevel.Trace))
            .AddSqlCommandMonitor(o => o.MinimumLogLevel = minimumLogLevel)
            .BuildServiceProvider();
        var logger = services.GetRequiredService<IMonitorDataLogger>();
        foreach (var durationMs in durations)
        {
            logger.Log(new MonitorData { DurationMs = durationMs });
        }
        return provider.Levels;
    }

    [Fact]
    public void Logs_warning_at_threshold_debug_below_and_nothing_under_minimum()
    {
        // 499.5 ms is expected to count as reaching the 500 ms threshold and 499.4 ms not; with an
        // Information minimum, the Debug entry for 499.4 is dropped.
        Assert.Equal([LogLevel.Warning, LogLevel.Debug], LogDurations(LogLevel.Debug, 499.5, 499.4));
        Assert.Equal([LogLevel.Warning], LogDurations(LogLevel.Information, 499.4, 600));
    }
}
