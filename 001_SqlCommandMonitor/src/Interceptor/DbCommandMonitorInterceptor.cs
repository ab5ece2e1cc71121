/*
 * Records every Entity Framework Core command this interceptor sees, along with the application
 * code line that issued it, once the interceptor is enabled. Each Executing callback walks the
 * current stack to find the first frame outside framework and monitor code, and stores that origin
 * in a shared dictionary under the command's CommandId. The matching Executed callback reaches
 * Capture, which takes that entry out again and builds a MonitorData from the request context,
 * duration, SQL text and row counts. Capture then passes the MonitorData to the buffer and the
 * logger. Reader commands are wrapped so that Capture runs only when the reader is closed or
 * disposed. Failed commands just drop their cached origin.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Options;
using SqlCommandMonitor.Buffer;
using SqlCommandMonitor.Configuration;
using SqlCommandMonitor.Logger;
using SqlCommandMonitor.Middleware;
using SqlCommandMonitor.Models;

namespace SqlCommandMonitor.Interceptor;

/// <summary>
/// Entity Framework Core command interceptor that monitors database command execution,
/// capturing the caller and SQL text before execution and reporting results to the request-scoped buffer.
/// </summary>
public sealed class DbCommandMonitorInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// Static, so it is shared by every interceptor instance and keyed only by CommandId. A null
    /// value means the stack walk found no matching frame. TryAdd keeps the first origin if an id
    /// is added twice. Entries leave through Capture or the CommandFailed overrides.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DbCommandOrigin?> _dbCommandOriginCache = new();

    private readonly IMonitorDataBuffer _buffer;

    private readonly IMonitorDataLogger _logger;

    /// <summary>
    /// Read once in the constructor. When false, no origins are cached, Capture returns at once,
    /// and readers are handed back unwrapped.
    /// </summary>
    private readonly bool _enabled;

    /// <summary>
    /// Per instance: only the connection of the first captured command is passed to
    /// SetDatabaseInfo, and later commands never update it.
    /// </summary>
    private bool _databaseInfoCaptured = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="DbCommandMonitorInterceptor"/> class.
    /// </summary>
    public DbCommandMonitorInterceptor(
        IMonitorDataBuffer buffer,
        IMonitorDataLogger logger,
        IOptions<SqlCommandMonitorOptions> options)
    {
        _buffer = buffer;
        _logger = logger;
        _enabled = options.Value.Enabled;
    }

    /// <summary>
    /// Shared end point of every Executed path and of the reader completion callback. A null
    /// affectedRows or readRows means that count does not apply to the command.
    /// </summary>
    private void Capture(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        int? affectedRows,
        int? readRows)
    {
        if (!_enabled)
        {
            return;
        }

        if (!_databaseInfoCaptured)
        {
            _buffer.SetDatabaseInfo(dbCommand?.Connection?.DataSource, dbCommand?.Connection?.Database);
            _databaseInfoCaptured = true;
        }

        // The origin captured in the *Executing* callbacks is no longer needed
        // once the command has executed, so take it out of the cache.
        _dbCommandOriginCache.TryRemove(eventData.CommandId, out var dbCommandOrigin);

        // Origin fields stay null when the Executing callback cached nothing for this CommandId,
        // or cached a null origin. DurationMs is the value EF Core put in eventData at the
        // Executed callback, so for readers it does not grow while rows are being read.
        var monitorData = new MonitorData
        {
            RequestId = SqlCommandMonitorRequestContext.RequestId,
            HttpRoute = SqlCommandMonitorRequestContext.HttpRoute,
            DurationMs = eventData.Duration.TotalMilliseconds,
            CallingMethod = dbCommandOrigin?.CallingMethod,
            SourceFileLine = dbCommandOrigin?.SourceFileLine,
            SqlCommand = dbCommand.CommandText,
            AffectedRows = affectedRows,
            ReadRows = readRows
        };

        // The buffer receives the record before it is logged.
        _buffer.Add(monitorData);

        _logger.Log(monitorData);
    }

    /// <summary>
    /// SourceFileLine holds "OwningType:line", not a file path.
    /// </summary>
    private record DbCommandOrigin (string CallingMethod, string SourceFileLine);

    /// <summary>
    /// Scans frames from the innermost outward and returns the first one whose owning type passes
    /// the filters below. Returns null when there are no frames or every frame is filtered out.
    /// </summary>
    private static DbCommandOrigin? GetDbCommandOrigin()
    {
        // DbCommandInterceptor.*Executing* callback run inside the caller's stack
        // (EF Core executes the SQL synchronously before returning the task).
        // Result: The stack walk can attribute the call to the line of code that triggered it.
        var stackTrace = new StackTrace(fNeedFileInfo: true);
        var stackFrames = stackTrace.GetFrames();

        if (stackFrames is null)
        {
            return null;
        }

        foreach (var stackFrame in stackFrames)
        {
            var method = stackFrame.GetMethod();
            var type = method?.DeclaringType;

            // Frames with no method or no declaring type cannot be attributed, so they are
            // skipped.
            if (method is null || type is null)
            {
                continue;
            }

            // Strip the nested-class suffix so we see the real owning class,
            // e.g. "SessionService+<>c__DisplayClass..." -> "SessionService". A top-level type is its own owner.
            var declaringTypeName = (type.DeclaringType ?? type).FullName;

            if (string.IsNullOrWhiteSpace(declaringTypeName))
            {
                continue;
            }

            // Handles compiler types nested two levels deep. For example, type
            // "Shop.Svc+<>c__DisplayClass0_0+<<M>b__0>d" has declaring type
            // "Shop.Svc+<>c__DisplayClass0_0", which is cut to "Shop.Svc".
            var nestedClassSuffix = declaringTypeName.IndexOf("+<>", StringComparison.Ordinal);

            if (nestedClassSuffix is not -1)
            {
                declaringTypeName = declaringTypeName[..nestedClassSuffix];
            }

            // Walk past framework / monitor / dynamic-proxy frames so we report
            // *our* code as the caller.
            if (
                declaringTypeName.StartsWith("Microsoft.", StringComparison.Ordinal) ||
                declaringTypeName.StartsWith("System.", StringComparison.Ordinal) ||
                declaringTypeName.StartsWith("Sentry.", StringComparison.Ordinal) ||
                declaringTypeName.StartsWith("SqlCommandMonitor.", StringComparison.Ordinal) ||
                declaringTypeName.Contains("DynamicProxyGenAssembly2", StringComparison.Ordinal))
            {
                continue;
            }

            var methodName = method.Name;

            // Async and iterator state machines run in MoveNext on a type named like
            // "<GetUsersAsync>d__3". Here firstIndex is 1 and lastIndex is 14, which gives
            // "GetUsersAsync". With no '<' in the name, firstIndex is 0 and lastIndex is -1, so
            // the name is kept.
            if (methodName == "MoveNext")
            {
                var firstIndex = type.Name.IndexOf('<') + 1;
                var lastIndex = type.Name.IndexOf('>');

                if (lastIndex > firstIndex)
                {
                    methodName = type.Name[firstIndex..lastIndex];
                }
            }

            // Lambda bodies have names like "<Load>b__0", which becomes "Load". For "<>b__0",
            // lastIndex 1 is not greater than firstIndex 1, so the brackets are just removed,
            // leaving "b__0".
            if (methodName.Contains('<'))
            {
                var firstIndex = methodName.IndexOf('<') + 1;
                var lastIndex = methodName.IndexOf('>');

                if (lastIndex > firstIndex)
                {
                    methodName = methodName[firstIndex..lastIndex];
                }
                else
                {
                    methodName = methodName.Replace("<", "").Replace(">", "");
                }
            }

            var lineNumber = stackFrame.GetFileLineNumber();
            // For example, "Shop.SessionService:42". The line is 0 when no file info was
            // available.
            var sourceFileLine = $"{declaringTypeName}:{lineNumber}";

            return new DbCommandOrigin(methodName, sourceFileLine);
        }

        return null;
    }

    /// <inheritdoc />
    public override InterceptionResult<DbDataReader> ReaderExecuting(
        DbCommand dbCommand,
        CommandEventData eventData,
        InterceptionResult<DbDataReader> result)
    {
        if (_enabled)
        {
            // Runs synchronously before the command executes, so the stack still holds the caller.
            // The same step is repeated in all six Executing overrides.
            _dbCommandOriginCache.TryAdd(eventData.CommandId, GetDbCommandOrigin());
        }

        return base.ReaderExecuting(dbCommand, eventData, result);
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
        DbCommand dbCommand,
        CommandEventData eventData,
        InterceptionResult<DbDataReader> result,
        CancellationToken cancellationToken = default)
    {
        if (_enabled)
        {
            _dbCommandOriginCache.TryAdd(eventData.CommandId, GetDbCommandOrigin());
        }

        return base.ReaderExecutingAsync(dbCommand, eventData, result, cancellationToken);
    }

    /// <inheritdoc />
    public override InterceptionResult<int> NonQueryExecuting(
        DbCommand dbCommand,
        CommandEventData eventData,
        InterceptionResult<int> result)
    {
        if (_enabled)
        {
            _dbCommandOriginCache.TryAdd(eventData.CommandId, GetDbCommandOrigin());
        }

        return base.NonQueryExecuting(dbCommand, eventData, result);
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
        DbCommand dbCommand,
        CommandEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (_enabled)
        {
            _dbCommandOriginCache.TryAdd(eventData.CommandId, GetDbCommandOrigin());
        }

        return base.NonQueryExecutingAsync(dbCommand, eventData, result, cancellationToken);
    }

    /// <inheritdoc />
    public override InterceptionResult<object> ScalarExecuting(
        DbCommand dbCommand,
        CommandEventData eventData,
        InterceptionResult<object> result)
    {
        if (_enabled)
        {
            _dbCommandOriginCache.TryAdd(eventData.CommandId, GetDbCommandOrigin());
        }

        return base.ScalarExecuting(dbCommand, eventData, result);
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
        DbCommand dbCommand,
        CommandEventData eventData,
        InterceptionResult<object> result,
        CancellationToken cancellationToken = default)
    {
        if (_enabled)
        {
            _dbCommandOriginCache.TryAdd(eventData.CommandId, GetDbCommandOrigin());
        }

        return base.ScalarExecutingAsync(dbCommand, eventData, result, cancellationToken);
    }

    /// <inheritdoc />
    public override DbDataReader ReaderExecuted(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        DbDataReader reader)
    {
        // When disabled no origin was cached either, so the reader is returned untouched.
        if (!_enabled)
        {
            return reader;
        }

        // Wrap the reader so we can count how many rows the command actually
        // returned. The callback fires once the reader has been closed or
        // disposed.
        return new MonitoringDbDataReader(
            reader,
            dbCommand.CommandText,
            (affectedRows, readRows) => Capture(dbCommand, eventData, affectedRows, readRows));
    }

    /// <inheritdoc />
    public override ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        DbDataReader originalReader,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return ValueTask.FromResult(originalReader);
        }

        // Wrap the reader so we can count how many rows the command actually
        // returned. The callback fires once the reader has been closed or
        // disposed.
        var monitoringReader = new MonitoringDbDataReader(
            originalReader,
            dbCommand.CommandText,
            (affectedRows, readRows) => Capture(dbCommand, eventData, affectedRows, readRows));

        return ValueTask.FromResult<DbDataReader>(monitoringReader);
    }

    /// <inheritdoc />
    public override int NonQueryExecuted(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        int result)
    {
        // Command types that is not managed by a DbDataReader, e.g. SELECT will result in -1.
        // No DbDataReader is created for non-queries (INSERT/UPDATE/DELETE etc.), so
        // we hook directly.
        Capture(dbCommand, eventData, result is -1 ? null : result, null);

        return result;
    }

    /// <inheritdoc />
    public override ValueTask<int> NonQueryExecutedAsync(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        // Command types that is not managed by a DbDataReader, e.g. SELECT will result in -1.
        // No DbDataReader is created for non-queries (INSERT/UPDATE/DELETE etc.), so
        // we hook directly.
        Capture(dbCommand, eventData, result is -1 ? null : result, null);

        return ValueTask.FromResult(result);
    }

    /// <inheritdoc />
    public override object ScalarExecuted(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        object result)
    {
        // Scalar results carry no row counts, so both are recorded as null.
        Capture(dbCommand, eventData, null, null);

        return result;
    }

    /// <inheritdoc />
    public override ValueTask<object> ScalarExecutedAsync(
        DbCommand dbCommand,
        CommandExecutedEventData eventData,
        object result,
        CancellationToken cancellationToken = default)
    {
        Capture(dbCommand, eventData, null, null);

        return ValueTask.FromResult(result);
    }

    /// <inheritdoc />
    public override void CommandFailed(
        DbCommand command,
        CommandErrorEventData eventData)
    {
        // No MonitorData is produced for a failed command. Removing the entry keeps failed
        // commands from leaving origins behind in the static cache.
        _dbCommandOriginCache.TryRemove(eventData.CommandId, out _);

        base.CommandFailed(command, eventData);
    }

    /// <inheritdoc />
    public override Task CommandFailedAsync(
        DbCommand command,
        CommandErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        _dbCommandOriginCache.TryRemove(eventData.CommandId, out _);

        return base.CommandFailedAsync(command, eventData, cancellationToken);
    }

    /// <summary>
    /// Pass-through reader that counts successful Read and ReadAsync calls and reports through
    /// _onCompleted exactly once, from Close, Dispose or DisposeAsync.
    /// </summary>
    private sealed class MonitoringDbDataReader : DbDataReader
    {
        /// <summary>
        /// Matched case-insensitively as whole tokens at the start of a statement, after leading
        /// comments are skipped.
        /// </summary>
        private static readonly string[] MutationKeywords = new[]
        {
            "INSERT", "UPDATE", "DELETE", "MERGE", "EXEC", "EXECUTE",
            "CREATE", "ALTER", "DROP", "TRUNCATE"
        };

        private readonly DbDataReader _innerReader;

        private readonly Action<int?, int?> _onCompleted;

        private readonly string _commandText;

        /// <summary>
        /// Counts rows across all result sets, because NextResult does not reset it.
        /// </summary>
        private int _readCount = 0;

        /// <summary>
        /// Close followed by Dispose calls Report twice. The atomic exchange lets only the first
        /// call through.
        /// </summary>
        private int _reported = 0; // 0 = not reported, 1 = reported. Set atomically

        public MonitoringDbDataReader(DbDataReader innerReader, string commandText, Action<int?, int?> onCompleted)
        {
            _innerReader = innerReader;
            _commandText = commandText;
            _onCompleted = onCompleted;
        }

        /// <summary>
        /// For a mutation, RecordsAffected is used, falling back to the read count when it is -1: 2
        /// gives (2, null), while -1 with 3 rows read gives (3, null). For anything else the result
        /// is (null, readCount), so a SELECT that read 5 rows gives (null, 5).
        /// </summary>
        private void Report()
        {
            if (Interlocked.Exchange(ref _reported, 1) == 1)
            {
                return;
            }

            // Read before the inner reader is closed, because every caller runs Report first.
            var recordsAffected = _innerReader.RecordsAffected;

            if (IsMutationCommand())
            {
                _onCompleted(
                    recordsAffected is not -1 ? recordsAffected : _readCount,
                    null);
            }
            else
            {
                _onCompleted(
                    null,
                    _readCount);
            }
        }

        /// <summary>
        /// Splits the text at ';' and skips leading comments of each statement. Returns true if any
        /// statement begins with a mutation keyword. For example, "SET NOCOUNT ON; INSERT INTO t
        /// ..." skips the SET statement and matches INSERT, while "SELECT 1; SELECT 2" returns
        /// false.
        /// </summary>
        private bool IsMutationCommand()
        {
            if (string.IsNullOrWhiteSpace(_commandText))
            {
                return false;
            }

            var sql = _commandText.AsSpan();

            while (!sql.IsEmpty)
            {
                sql = SkipLeadingComments(sql);

                if (sql.IsEmpty)
                {
                    break;
                }

                // =========================================================
                // Find the first keyword. Skip statements that are not mutations.
                // =========================================================
                foreach (var keyword in MutationKeywords)
                {
                    if (StartsWithKeyword(sql, keyword))
                    {
                        return true;
                    }
                }

                // =========================================================
                // SET statements are skipped.
                // =========================================================
                if (StartsWithKeyword(sql, "SET"))
                {
                    // A SET with no following ';' ends the scan.
                    var semiIndex = sql.IndexOf(';');

                    sql = semiIndex is -1
                        ? ReadOnlySpan<char>.Empty
                        : sql[(semiIndex + 1)..];

                    continue;
                }

                // =========================================================
                // Type of statement that is not a mutation e.g. SELECT.
                // =========================================================
                {
                    var semiIndex = sql.IndexOf(';');

                    sql = semiIndex is -1
                        ? ReadOnlySpan<char>.Empty
                        : sql[(semiIndex + 1)..];

                    continue;
                }
            }

            return false;
        }

        private static ReadOnlySpan<char> SkipLeadingComments(ReadOnlySpan<char> sql)
        {
            while (!sql.IsEmpty)
            {
                sql = sql.TrimStart();

                // =========================================================
                // Block comments.
                // =========================================================
                if (sql.StartsWith("/*", StringComparison.Ordinal))
                {
                    var commentEnd = sql.IndexOf("*/", StringComparison.Ordinal);

                    if (commentEnd is -1)
                    {
                        return ReadOnlySpan<char>.Empty;
                    }

                    sql = sql[(commentEnd + 2)..];

                    continue;
                }

                // =========================================================
                // Inline comment.
                // =========================================================
                if (sql.StartsWith("--", StringComparison.Ordinal))
                {
                    // Slices at the line break itself, and the next loop's TrimStart removes it.
                    var lineEnd = sql.IndexOfAny('\r', '\n');

                    sql = lineEnd is -1
                        ? ReadOnlySpan<char>.Empty
                        : sql[lineEnd..];

                    continue;
                }

                break;
            }

            return sql;
        }

        #region Delegate read methods
        // ==============================================================
        // Delegate all DbDataReader pass-through members to the wrapped reader.
        // ==============================================================
        public override DataTable GetSchemaTable() => _innerReader.GetSchemaTable()!;

        // The only read methods we override to count rows read.
        public override bool Read()
        {
            // Only a true result counts as a row, so the final false call at the end of a set adds
            // nothing.
            var result = _innerReader.Read();

            if (result)
            {
                _readCount++;
            }

            return result;
        }

        public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
        {
            var result = await _innerReader.ReadAsync(cancellationToken);

            if (result)
            {
                _readCount++;
            }

            return result;
        }

        public override bool NextResult() => _innerReader.NextResult();

        public override async Task<bool> NextResultAsync(CancellationToken cancellationToken)
        {
            return await _innerReader.NextResultAsync(cancellationToken);
        }

        public override int FieldCount => _innerReader.FieldCount;

        public override object GetValue(int i) => _innerReader.GetValue(i);

        public override bool IsDBNull(int i) => _innerReader.IsDBNull(i);

        public override async Task<bool> IsDBNullAsync(int i, CancellationToken cancellationToken)
        {
            return await _innerReader.IsDBNullAsync(i, cancellationToken);
        }

        public override bool HasRows => _innerReader.HasRows;

        public override bool IsClosed => _innerReader.IsClosed;

        public override int RecordsAffected => _innerReader.RecordsAffected;

        public override int GetValues(object[] values) => _innerReader.GetValues(values);

        public override string GetName(int i) => _innerReader.GetName(i);

        public override int GetOrdinal(string name) => _innerReader.GetOrdinal(name);

        public override string GetDataTypeName(int i) => _innerReader.GetDataTypeName(i);

        public override Type GetFieldType(int i) => _innerReader.GetFieldType(i);

        public override int Depth => _innerReader.Depth;

        public override object this[int i] => _innerReader[i];

        public override object this[string name] => _innerReader[name];

        public override bool GetBoolean(int i) => _innerReader.GetBoolean(i);

        public override byte GetByte(int i) => _innerReader.GetByte(i);

        public override long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length)
            => _innerReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);

        public override char GetChar(int i) => _innerReader.GetChar(i);

        public override long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length)
            => _innerReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);

        public override Guid GetGuid(int i) => _innerReader.GetGuid(i);

        public override short GetInt16(int i) => _innerReader.GetInt16(i);

        public override int GetInt32(int i) => _innerReader.GetInt32(i);

        public override long GetInt64(int i) => _innerReader.GetInt64(i);

        public override float GetFloat(int i) => _innerReader.GetFloat(i);

        public override double GetDouble(int i) => _innerReader.GetDouble(i);

        public override string GetString(int i) => _innerReader.GetString(i);

        public override decimal GetDecimal(int i) => _innerReader.GetDecimal(i);

        public override DateTime GetDateTime(int i) => _innerReader.GetDateTime(i);

        public override System.Collections.IEnumerator GetEnumerator() => _innerReader.GetEnumerator();

        public override void Close()
        {
            // Report runs before the inner Close so that RecordsAffected is read while the reader
            // is still open.
            Report();
            _innerReader.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // A Dispose(false) call from a finalizer does not report.
            if (disposing)
            {
                Report();
                _innerReader.Dispose();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            // The _reported guard makes this safe to combine with an earlier Close, without a
            // second report.
            Report();
            await _innerReader.DisposeAsync();
            await base.DisposeAsync();
        }
        #endregion

        /// <summary>
        /// "UPDATED" fails the token check, and "INSERT(" passes. For "EXECUTE x", EXEC fails
        /// because 'U' follows, and EXECUTE then matches.
        /// </summary>
        internal static bool StartsWithKeyword(ReadOnlySpan<char> sql, string keyword)
        {
            if (!sql.StartsWith(keyword.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Make sure we matched a whole token, not e.g. "SELECTABLE".
            return sql.Length == keyword.Length || !char.IsLetterOrDigit(sql[keyword.Length]);
        }
    }
}
