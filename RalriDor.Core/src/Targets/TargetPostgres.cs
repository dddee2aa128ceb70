/*
 * Writes pipeline tables into one PostgreSQL database through a single shared connection, with _tx
 * marking an open bulk load. A load is expected to run as BeginBulkLoadAsync, one or more
 * BulkInsertAsync calls, then CommitBulkLoadAsync. Every other command goes through CommandAsync,
 * which first rolls back any load still open, so setup such as TruncateAsync must come before the
 * load starts. Identifiers are double-quoted by Quote and Qualify, while column types are put into
 * the SQL as given, normally from PostgresTypeMapper.ToNative. The log and config tables live in
 * the same schema and are created on their first write.
 */
using Npgsql;
using NpgsqlTypes;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Targets;

/// <summary>
/// PostgreSQL target (catalog == database, schema == schema). One connection per target instance,
/// opened on first use and reopened when it breaks (a cancelled COPY breaks it); a bulk load
/// (Begin/CommitBulkLoadAsync) is one transaction and its rows go
/// in through binary COPY.
/// </summary>
public sealed class TargetPostgres : ITarget, IAsyncDisposable
{
    private readonly TargetConfig _config;
    /// <summary>
    /// Shared by every command except DatabaseExistsAsync, and replaced whenever it is found not
    /// Open.
    /// </summary>
    private NpgsqlConnection? _conn;
    /// <summary>
    /// Non-null only between BeginBulkLoadAsync and the commit or rollback that ends the load.
    /// RollbackLoadAsync and CommitBulkLoadAsync both reset it to null.
    /// </summary>
    private NpgsqlTransaction? _tx;

    public TargetPostgres(TargetConfig config) => _config = config;

    public string DisplayName => "Postgres";

    public ITargetTypeMapper TypeMapper { get; } = new PostgresTypeMapper();

    private string ConnectionString(string database)
    {
        // The builder escapes values containing ';' or '=' instead of letting them split into
        // extra keywords.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = _config.Hostname,
            Port = _config.Port,
            Username = _config.Username,
            Password = _config.Password,
            Database = database,
        };
        // SslMode is applied only when the configured text names an SslMode member, ignoring case,
        // so "require" gives Require. A null or unknown value leaves Npgsql's default.
        if (Enum.TryParse<SslMode>(_config.SslMode, ignoreCase: true, out var ssl)) builder.SslMode = ssl;
        return builder.ConnectionString;
    }

    private async Task<NpgsqlConnection> ConnectionAsync(CancellationToken ct)
    {
        // Only an Open connection is reused. A Broken or Closed one, such as after a cancelled
        // COPY, is disposed and replaced by a fresh connection to the configured database.
        if (_conn?.State == System.Data.ConnectionState.Open) return _conn;
        if (_conn != null) await _conn.DisposeAsync();
        var conn = new NpgsqlConnection(ConnectionString(_config.DbName));
        await conn.OpenAsync(ct);
        return _conn = conn;
    }

    /// <summary>
    /// Every command outside a load's COPY (the truncate, the log and config writes) first rolls back
    /// a load that a failed table left open, so it neither joins nor is lost with that load.
    /// </summary>
    private async Task<NpgsqlCommand> CommandAsync(string sql, CancellationToken ct, params object[] values)
    {
        await RollbackLoadAsync();
        var cmd = new NpgsqlCommand(sql, await ConnectionAsync(ct));
        // Values bind positionally to $1, $2, ... in the order they are passed.
        foreach (var v in values) cmd.Parameters.Add(new NpgsqlParameter { Value = v });
        return cmd;
    }

    private async Task ExecuteAsync(string sql, CancellationToken ct, params object[] values)
    {
        await using var cmd = await CommandAsync(sql, ct, values);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<T> ScalarAsync<T>(string sql, CancellationToken ct, params object[] values)
    {
        await using var cmd = await CommandAsync(sql, ct, values);
        // The result is unboxed straight to T, so the query must return exactly that type: SELECT
        // 1 yields int and COUNT(*) yields bigint (long). A NULL or any other type throws.
        return (T)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Embedded double quotes are doubled, so my"tab becomes "my""tab". The quoted name keeps its
    /// case.
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Schema public and table Orders give "public"."Orders".
    /// </summary>
    private static string Qualify(string schemaName, string tableName) => Quote(schemaName) + "." + Quote(tableName);

    // ---------- Connection ----------

    public async Task TestConnectionAsync(CancellationToken ct)
    {
        await ScalarAsync<int>("SELECT 1", ct);
    }

    public async Task<bool> DatabaseExistsAsync(CancellationToken ct)
    {
        // Asked of the server's maintenance database, so a missing target database is a plain
        // "no" rather than a connection failure.
        await using var conn = new NpgsqlConnection(ConnectionString("postgres"));
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = $1)", conn);
        cmd.Parameters.Add(new NpgsqlParameter { Value = _config.DbName });
        // This short-lived connection leaves _conn and any open load untouched.
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// nspname is compared exactly, so the check is case-sensitive, matching the quoted names that
    /// CreateSchemaAsync creates.
    /// </summary>
    public Task<bool> SchemaExistsAsync(string schemaName, CancellationToken ct) =>
        ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM pg_namespace WHERE nspname = $1)", ct, schemaName);

    public Task CreateSchemaAsync(string schemaName, CancellationToken ct) =>
        ExecuteAsync("CREATE SCHEMA IF NOT EXISTS " + Quote(schemaName), ct);

    // ---------- Tables ----------

    public Task<bool> TableExistsAsync(string schemaName, string tableName, CancellationToken ct) =>
        ScalarAsync<bool>("SELECT to_regclass($1) IS NOT NULL", ct, Qualify(schemaName, tableName));

    public Task CreateTableAsync(string schemaName, string tableName, IReadOnlyList<(string Name, string Type)> columns,
        IReadOnlyList<string>? primaryKeyColumns, CancellationToken ct)
    {
        // Columns (id, integer) and (name, text) with key [id] give CREATE TABLE "s"."t" ("id"
        // integer, "name" text, PRIMARY KEY ("id")).
        var defs = columns.Select(c => $"{Quote(c.Name)} {c.Type}").ToList();
        // A null or empty key list adds no constraint.
        if (primaryKeyColumns is { Count: > 0 })
            defs.Add($"PRIMARY KEY ({string.Join(", ", primaryKeyColumns.Select(Quote))})");
        // Without IF NOT EXISTS, this statement fails when the table already exists.
        return ExecuteAsync($"CREATE TABLE {Qualify(schemaName, tableName)} ({string.Join(", ", defs)})", ct);
    }

    public Task DropTableAsync(string schemaName, string tableName, CancellationToken ct) =>
        ExecuteAsync("DROP TABLE IF EXISTS " + Qualify(schemaName, tableName), ct);

    /// <summary>
    /// A missing table yields an empty dictionary rather than an error. Schema and table are
    /// matched exactly, but the returned keys ignore case, so two columns that differ only in case
    /// end up as one entry.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetColumnsAsync(string schemaName, string tableName, CancellationToken ct)
    {
        await using var cmd = await CommandAsync(
            "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = $1 AND table_name = $2", ct,
            schemaName, tableName);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result[reader.GetString(0)] = reader.GetString(1);
        return result;
    }

    public Task AddColumnAsync(string schemaName, string tableName, string columnName, string columnType, CancellationToken ct) =>
        ExecuteAsync($"ALTER TABLE {Qualify(schemaName, tableName)} ADD COLUMN IF NOT EXISTS {Quote(columnName)} {columnType}", ct);

    /// <summary>
    /// The USING cast converts the existing values. Any value that cannot be cast fails the whole
    /// statement, and the column keeps its old type.
    /// </summary>
    public Task AlterColumnTypeAsync(string schemaName, string tableName, string columnName, string columnType, CancellationToken ct) =>
        ExecuteAsync($"ALTER TABLE {Qualify(schemaName, tableName)} ALTER COLUMN {Quote(columnName)} TYPE {columnType} " +
                     $"USING {Quote(columnName)}::{columnType}", ct);

    // ---------- Data ----------

    public Task TruncateAsync(string schemaName, string tableName, CancellationToken ct) =>
        ExecuteAsync("TRUNCATE TABLE " + Qualify(schemaName, tableName), ct);

    /// <summary>
    /// Any earlier load is rolled back first, so at most one transaction is ever open. Call
    /// TruncateAsync before this method, because any command sent through CommandAsync ends an open
    /// load.
    /// </summary>
    public async Task BeginBulkLoadAsync(string schemaName, string tableName, CancellationToken ct)
    {
        await RollbackLoadAsync();
        _tx = (await ConnectionAsync(ct)).BeginTransaction();
    }

    public async Task CommitBulkLoadAsync(string schemaName, string tableName, CancellationToken ct)
    {
        // With no open load, for example after a failed BulkInsertAsync has already rolled it
        // back, this is a no-op.
        if (_tx == null) return;
        // _tx is cleared even when the commit throws, so the next load starts from a clean state.
        try { await _tx.CommitAsync(ct); }
        finally { await _tx.DisposeAsync(); _tx = null; }
    }

    public async Task BulkInsertAsync(string schemaName, string tableName, IReadOnlyList<string> columnNames,
        IReadOnlyList<GenericType> columnTypes, IReadOnlyList<object?[]> rows, CancellationToken ct)
    {
        // An empty batch returns before touching the connection or the load.
        if (rows.Count == 0) return;
        try
        {
            await CopyRowsAsync(schemaName, tableName, columnNames, columnTypes, rows, ct);
        }
        catch when (_tx != null)
        {
            // A failed COPY aborts the bulk-load transaction; roll it back so the connection stays
            // usable for the next table and the metadata writes. The COPY's own exception is the one
            // that propagates.
            await RollbackLoadAsync();
            throw;
        }
    }

    /// <summary>Rolls back and ends the open bulk load, if any. A cancelled COPY may already have ended it.</summary>
    private async Task RollbackLoadAsync()
    {
        // RollbackAsync gets CancellationToken.None so that a cancelled run still ends the load.
        // Its errors are swallowed because the transaction may already have died with a broken
        // connection.
        if (_tx == null) return;
        try { await _tx.RollbackAsync(CancellationToken.None); } catch { }
        await _tx.DisposeAsync();
        _tx = null;
    }

    private async Task CopyRowsAsync(string schemaName, string tableName, IReadOnlyList<string> columnNames,
        IReadOnlyList<GenericType> columnTypes, IReadOnlyList<object?[]> rows, CancellationToken ct)
    {
        var conn = await ConnectionAsync(ct);
        // Columns id and name on public.t give COPY "public"."t" ("id", "name") FROM STDIN (FORMAT
        // BINARY).
        var copy = $"COPY {Qualify(schemaName, tableName)} ({string.Join(", ", columnNames.Select(Quote))}) FROM STDIN (FORMAT BINARY)";
        await using var writer = await conn.BeginBinaryImportAsync(copy, ct);
        foreach (var row in rows)
        {
            await writer.StartRowAsync(ct);
            // Values are taken by position: each row needs at least columnNames.Count entries, and
            // columnTypes must line up with the names.
            for (var i = 0; i < columnNames.Count; i++)
            {
                // Nulls skip the type switch. In WriteValueAsync, Convert.ToInt32 and the other
                // Convert calls accept any convertible number and throw on overflow. DateTime
                // values bound for date and timestamp are relabelled Unspecified, because Npgsql
                // rejects UTC kinds there. For timestamptz, a DateTime is labelled UTC as it is,
                // and a DateTimeOffset is moved to offset zero.
                if (row[i] is null) await writer.WriteNullAsync(ct);
                else await WriteValueAsync(writer, row[i]!, columnTypes[i], ct);
            }
        }
        // CompleteAsync finishes the COPY. Disposing the importer without it cancels the import,
        // which is what happens when the loop throws.
        await writer.CompleteAsync(ct);
    }

    /// <summary>Writes one ValueCaster value in the column's COPY representation.</summary>
    private static Task WriteValueAsync(NpgsqlBinaryImporter writer, object value, GenericType type, CancellationToken ct) => type switch
    {
        GenericType.Bool => writer.WriteAsync((bool)value, NpgsqlDbType.Boolean, ct),
        GenericType.Int => writer.WriteAsync(Convert.ToInt32(value), NpgsqlDbType.Integer, ct),
        GenericType.Long => writer.WriteAsync(Convert.ToInt64(value), NpgsqlDbType.Bigint, ct),
        GenericType.Float => writer.WriteAsync(Convert.ToDouble(value), NpgsqlDbType.Double, ct),
        GenericType.Decimal => writer.WriteAsync(Convert.ToDecimal(value), NpgsqlDbType.Numeric, ct),
        GenericType.Date => writer.WriteAsync(DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified), NpgsqlDbType.Date, ct),
        GenericType.Time => writer.WriteAsync((TimeSpan)value, NpgsqlDbType.Time, ct),
        GenericType.DateTime => writer.WriteAsync(DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified), NpgsqlDbType.Timestamp, ct),
        GenericType.DateTimeOffset => value is DateTime d
            ? writer.WriteAsync(DateTime.SpecifyKind(d, DateTimeKind.Utc), NpgsqlDbType.TimestampTz, ct)
            : writer.WriteAsync(((DateTimeOffset)value).ToUniversalTime(), NpgsqlDbType.TimestampTz, ct),
        GenericType.Uuid => writer.WriteAsync((Guid)value, NpgsqlDbType.Uuid, ct),
        GenericType.Bytes => writer.WriteAsync((byte[])value, NpgsqlDbType.Bytea, ct),
        GenericType.Json => writer.WriteAsync(value.ToString()!, NpgsqlDbType.Jsonb, ct),
        _ => writer.WriteAsync(value.ToString()!, NpgsqlDbType.Text, ct),
    };

    /// <summary>
    /// COUNT(*) returns bigint, which matches the long unboxing in ScalarAsync.
    /// </summary>
    public async Task<long> CountRowsAsync(string schemaName, string tableName, CancellationToken ct) =>
        await ScalarAsync<long>("SELECT COUNT(*) FROM " + Qualify(schemaName, tableName), ct);

    public async Task UpsertConfigAsync(string schemaName, string configJson, CancellationToken ct)
    {
        var table = Qualify(schemaName, "__config");
        // The table is created on first use. In the next statement, the data-modifying CTE and the
        // INSERT share one snapshot, so the DELETE removes only the older rows and never the one
        // being inserted.
        await ExecuteAsync($"CREATE TABLE IF NOT EXISTS {table} (config jsonb NOT NULL, updated_at timestamp with time zone NOT NULL)", ct);
        // One row: the latest config replaces the previous one in a single statement.
        await ExecuteAsync($"WITH cleared AS (DELETE FROM {table}) INSERT INTO {table} (config, updated_at) VALUES ($1::jsonb, now())", ct, configJson);
    }

    public async Task AppendLogsAsync(string schemaName, IReadOnlyList<LogEntry> entries, CancellationToken ct)
    {
        // No entries means no statement at all, not even the table creation.
        if (entries.Count == 0) return;
        // ExecuteAsync ends any open load here, so the COPY that follows runs outside a
        // transaction and commits as soon as it completes.
        await ExecuteAsync($@"CREATE TABLE IF NOT EXISTS {Qualify(schemaName, SyncRuntime.LogsTable)} (
            run_start timestamp with time zone NOT NULL,
            ""timestamp"" timestamp with time zone NOT NULL,
            source text NOT NULL,
            level text NOT NULL,
            action text NOT NULL,
            details text,
            trigger_type text
        )", ct);
        // This order must match the order of values in each row built below. Quote wraps
        // "timestamp" in the COPY column list just as the DDL does.
        var columns = new[] { "run_start", "timestamp", "source", "level", "action", "details", "trigger_type" };
        var types = new[]
        {
            GenericType.DateTimeOffset, GenericType.DateTimeOffset, GenericType.Varchar, GenericType.Varchar,
            GenericType.Varchar, GenericType.Varchar, GenericType.Varchar,
        };
        // Source and Level are stored as their ToString names. Both timestamps go through the
        // DateTimeOffset branch of WriteValueAsync, which accepts either DateTime or
        // DateTimeOffset.
        var rows = entries.Select(e => new object?[]
        {
            e.RunStartUtc, e.TimestampUtc, e.Source.ToString(), e.Level.ToString(), e.Action, e.Details, e.TriggerType,
        }).ToList();
        await BulkInsertAsync(schemaName, SyncRuntime.LogsTable, columns, types, rows, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // The transaction is disposed without an explicit rollback. Npgsql rolls back an
        // uncommitted transaction on dispose, and this happens before the connection closes.
        if (_tx != null) { await _tx.DisposeAsync(); _tx = null; }
        if (_conn != null) { await _conn.DisposeAsync(); _conn = null; }
    }
}
