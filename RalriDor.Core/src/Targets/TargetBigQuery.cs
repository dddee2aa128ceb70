/*
 * Implements the BigQuery side of the sync target contract. Two Google clients are built lazily
 * from the service-account key: a BigQueryClient for metadata calls, SQL statements and JSON load
 * jobs, and a BigQueryWriteClient that is handed to BigQueryDefaultLoad for row streaming. A bulk
 * load follows the order BeginBulkLoadAsync, one or more BulkInsertAsync calls, then
 * CommitBulkLoadAsync, and _defaultLoad holds that open load between calls. AppendLogsAsync parks
 * and restores that field around its own load. Most mutating calls go through RetryAsync, which
 * retries transient API errors with exponential backoff and jitter.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Google.Api.Gax.Grpc;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.BigQuery.V2;
using Google.Cloud.BigQuery.Storage.V1;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;
using Apis = Google.Apis.Bigquery.v2.Data;

namespace RalriDor.Core.Targets;

/// <summary>
/// BigQuery target (catalog == BigQuery project, schema == BigQuery dataset).
/// Authenticates with a GCP service account JSON key that the user
/// stores in <see cref="TargetConfig.Key"/>; the project comes from
/// <see cref="TargetConfig.DbName"/>, the dataset from each table's schemaName.
/// Bulk inserts use <see cref="BigQueryDefaultLoad"/>.
/// </summary>
public sealed class TargetBigQuery : ITarget, IAsyncDisposable
{
    /// <summary>
    /// Supplies the key, the project (DbName) and the optional dataset location (Region).
    /// </summary>
    private readonly TargetConfig _config;
    private BigQueryClient? _client;
    /// <summary>
    /// Created on first use by WriteClient() and passed to each BigQueryDefaultLoad.
    /// </summary>
    private BigQueryWriteClient? _writeClient;
    /// <summary>
    /// The single open bulk load; it is bound to the table of the BulkInsertAsync call that created
    /// it and is null between loads.
    /// </summary>
    private BigQueryDefaultLoad? _defaultLoad;

    public TargetBigQuery(TargetConfig config) => _config = config;

    public string DisplayName => "BigQuery";

    public ITargetTypeMapper TypeMapper { get; } = new BigQueryTypeMapper();

    private BigQueryClient Client()
    {
        // The instance is cached, so the key check and credential parsing run only until the first
        // success; an empty or whitespace key throws InvalidOperationException on every call.
        if (_client != null) return _client;
        if (string.IsNullOrWhiteSpace(_config.Key))
            throw new InvalidOperationException("BigQuery target key (service-account JSON) is empty");
        var credential = GoogleCredential.FromJson(_config.Key);
        _client = BigQueryClient.Create(_config.DbName, credential);
        return _client;
    }

    private BigQueryWriteClient WriteClient()
    {
        // Cached like Client(), with the same key check, but built through the builder so the gRPC
        // write client carries the credential.
        if (_writeClient != null) return _writeClient;
        if (string.IsNullOrWhiteSpace(_config.Key))
            throw new InvalidOperationException("BigQuery target key (service-account JSON) is empty");
        _writeClient = new BigQueryWriteClientBuilder
        {
            Credential = GoogleCredential.FromJson(_config.Key),
        }.Build();
        return _writeClient;
    }

    // ---------- Connection ----------

    public async Task TestConnectionAsync(CancellationToken ct)
    {
        var client = Client();
        // Requests one page of at most one dataset and stops at the first item; a project with no
        // datasets still passes because the request succeeded, while auth or network errors
        // propagate.
        await foreach (var _ in client.ListDatasetsAsync(new ListDatasetsOptions { PageSize = 1 }).WithCancellation(ct))
        {
            break;
        }
    }

    public async Task<bool> DatabaseExistsAsync(CancellationToken ct)
    {
        // Any exception, including cancellation, is reported as false rather than thrown.
        try
        {
            await TestConnectionAsync(ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> SchemaExistsAsync(string schemaName, CancellationToken ct)
    {
        // Only a 404 maps to false; every other API error propagates to the caller.
        try
        {
            await Client().GetDatasetAsync(schemaName, null, ct);
            return true;
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task CreateSchemaAsync(string schemaName, CancellationToken ct)
    {
        var dataset = new Apis.Dataset();
        // Location is set only when Region is non-blank; otherwise none is sent with the dataset.
        if (!string.IsNullOrWhiteSpace(_config.Region)) dataset.Location = _config.Region;
        await RetryAsync(c => Client().CreateDatasetAsync(schemaName, dataset, null, c), ct);
    }

    // ---------- Table existence + creation ----------

    public async Task<bool> TableExistsAsync(string schemaName, string tableName, CancellationToken ct)
    {
        try
        {
            await Client().GetTableAsync(schemaName, tableName, null, ct);
            return true;
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task CreateTableAsync(
        string schemaName, string tableName,
        IReadOnlyList<(string Name, string Type)> columns,
        IReadOnlyList<string> primaryKeyColumns,
        CancellationToken ct)
    {
        // Every column is created NULLABLE, and each type string goes through ParseBigQueryDbType,
        // so for example "VARCHAR" becomes STRING.
        var builder = new TableSchemaBuilder();
        foreach (var (name, type) in columns)
            builder.Add(name, ParseBigQueryDbType(type), BigQueryFieldMode.Nullable);

        var schema = builder.Build();
        await RetryAsync(c => Client().CreateTableAsync(schemaName, tableName, schema, null, c), ct);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetColumnsAsync(string schemaName, string tableName, CancellationToken ct)
    {
        // Not retried, so a missing table throws here. Names are keyed case-insensitively, and a
        // table without a schema yields an empty dictionary.
        var table = await Client().GetTableAsync(schemaName, tableName, null, ct);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (table.Schema?.Fields == null) return result;
        foreach (var f in table.Schema.Fields)
            result[f.Name] = f.Type;
        return result;
    }

    public async Task AddColumnAsync(string schemaName, string tableName, string columnName, string columnType, CancellationToken ct)
    {
        // Each part is escaped separately and the whole project.dataset.table path is wrapped in
        // one pair of backticks, e.g. dataset a`b gives `proj.a\`b.t`. columnType is inserted as
        // given, so it must already be a BigQuery type name.
        var fqtn = $"`{EscapeIdentifier(_config.DbName)}.{EscapeIdentifier(schemaName)}.{EscapeIdentifier(tableName)}`";
        var sql = $"ALTER TABLE {fqtn} ADD COLUMN IF NOT EXISTS `{EscapeIdentifier(columnName)}` {columnType}";
        await RetryAsync(c => Client().ExecuteQueryAsync(sql, null, cancellationToken: c), ct);
    }

    public async Task AlterColumnTypeAsync(string schemaName, string tableName, string columnName, string columnType, CancellationToken ct)
    {
        var fqtn = $"`{EscapeIdentifier(_config.DbName)}.{EscapeIdentifier(schemaName)}.{EscapeIdentifier(tableName)}`";
        // Same path quoting as AddColumnAsync; columnType again goes into the statement unchanged.
        var sql = $"ALTER TABLE {fqtn} ALTER COLUMN `{EscapeIdentifier(columnName)}` SET DATA TYPE {columnType}";
        await RetryAsync(c => Client().ExecuteQueryAsync(sql, null, cancellationToken: c), ct);
    }

    /// <summary>Deletes a table.</summary>
    public async Task DropTableAsync(string schemaName, string tableName, CancellationToken ct)
    {
        await RetryAsync(c => Client().DeleteTableAsync(schemaName, tableName, null, c), ct);
    }

    // ---------- Data ----------

    public async Task TruncateAsync(string schemaName, string tableName, CancellationToken ct)
    {
        // Runs as a SQL statement through the query API rather than as a table API call.
        var fqtn = $"`{EscapeIdentifier(_config.DbName)}.{EscapeIdentifier(schemaName)}.{EscapeIdentifier(tableName)}`";
        var sql = $"TRUNCATE TABLE {fqtn}";
        await RetryAsync(c => Client().ExecuteQueryAsync(sql, null, cancellationToken: c), ct);
    }

    public async Task BeginBulkLoadAsync(string schemaName, string tableName, CancellationToken ct)
    {
        // Discards any leftover load without committing it; the next non-empty BulkInsertAsync
        // creates a fresh one.
        if (_defaultLoad != null)
        {
            await _defaultLoad.DisposeAsync();
            _defaultLoad = null;
        }
    }

    public async Task CommitBulkLoadAsync(string schemaName, string tableName, CancellationToken ct)
    {
        // A no-op when no rows were inserted since the last begin; the finally clears the load
        // even if CommitAsync throws, so the next batch starts fresh.
        if (_defaultLoad == null) return;
        try { await _defaultLoad.CommitAsync(ct); }
        finally { await _defaultLoad.DisposeAsync(); _defaultLoad = null; }
    }

    public async Task BulkInsertAsync(
        string schemaName,
        string tableName,
        IReadOnlyList<string> columnNames,
        IReadOnlyList<GenericType> columnTypes,
        IReadOnlyList<object?[]> rows,
        CancellationToken ct)
    {
        // Returning before the load exists means an all-empty load never creates a stream, and the
        // later commit does nothing.
        if (rows.Count == 0) return;
        // The load is created from the first non-empty batch's table and columns; later calls
        // reuse it whatever schemaName or tableName they pass, so callers must commit before
        // switching tables.
        if (_defaultLoad == null)
        {
            _defaultLoad = new BigQueryDefaultLoad(WriteClient(), _config.DbName, schemaName, tableName, columnNames, columnTypes);
            // InitAsync must finish before any AppendAsync; appends themselves are not wrapped in
            // RetryAsync.
            await _defaultLoad.InitAsync(ct);
        }
        await _defaultLoad.AppendAsync(rows, ct);
    }

    private async Task RunLoadJobAsync(MemoryStream stream, string schemaName, string tableName,
        UploadJsonOptions options, CancellationToken ct)
    {
        await RetryAsync(async c =>
        {
            // Rewinds on every attempt because a failed upload may already have read part of the
            // stream.
            stream.Position = 0;
            var job = await Client().UploadJsonAsync(schemaName, tableName, null, stream, options, c);
            // Waits for the load job to finish, and ThrowOnAnyError turns job errors into an
            // exception that RetryAsync can classify.
            var result = await job.PollUntilCompletedAsync(null, null, c);
            result.ThrowOnAnyError();
        }, ct);
    }

    public async Task<long> CountRowsAsync(string schemaName, string tableName, CancellationToken ct)
    {
        var fqtn = $"`{EscapeIdentifier(_config.DbName)}.{EscapeIdentifier(schemaName)}.{EscapeIdentifier(tableName)}`";
        var sql = $"SELECT COUNT(*) AS c FROM {fqtn}";
        var rows = await RetryAsync(c => Client().ExecuteQueryAsync(sql, null, cancellationToken: c), ct);
        // A result with no rows yields 0; otherwise the "c" column is converted to long.
        var first = rows.FirstOrDefault();
        return first == null ? 0 : Convert.ToInt64(first["c"]);
    }

    public async Task UpsertConfigAsync(string schemaName, string configJson, CancellationToken ct)
    {
        // The fixed name "__config" is inserted literally, not through EscapeIdentifier.
        var fqtn = $"`{EscapeIdentifier(_config.DbName)}.{EscapeIdentifier(schemaName)}.{"__config"}`";
        var create = $@"CREATE TABLE IF NOT EXISTS {fqtn} (
            config JSON NOT NULL,
            updated_at TIMESTAMP NOT NULL
        )";
        await RetryAsync(c => Client().ExecuteQueryAsync(create, null, cancellationToken: c), ct);
        // Clear any prior row, then load the fresh one (load jobs work on the free tier too,
        // unlike INSERT DML which is not available without billing).
        await RetryAsync(c => Client().ExecuteQueryAsync($"TRUNCATE TABLE {fqtn}", null, cancellationToken: c), ct);

        // Parsing happens after the truncate, so invalid configJson throws JsonException and
        // leaves __config empty.
        using var doc = JsonDocument.Parse(configJson);
        // Builds one newline-delimited JSON record. The config is embedded as a JSON value, and
        // updated_at is a UTC timestamp with six fractional digits and a Z suffix.
        var line = JsonSerializer.Serialize(new
        {
            config = doc.RootElement,
            updated_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", System.Globalization.CultureInfo.InvariantCulture),
        });
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(line + "\n"));
        // WriteIfEmpty makes the job fail if the table still has rows, which is why the truncate
        // runs first; NeverCreate depends on the CREATE TABLE above.
        var options = new UploadJsonOptions
        {
            WriteDisposition = WriteDisposition.WriteIfEmpty,
            CreateDisposition = CreateDisposition.NeverCreate,
        };
        await RunLoadJobAsync(stream, schemaName, "__config", options, ct);
    }

    public async Task AppendLogsAsync(string schemaName, IReadOnlyList<LogEntry> entries, CancellationToken ct)
    {
        // An empty batch returns before the logs table is created.
        if (entries.Count == 0) return;
        var fqtn = $"`{EscapeIdentifier(_config.DbName)}.{EscapeIdentifier(schemaName)}.{EscapeIdentifier(SyncRuntime.LogsTable)}`";
        var create = $@"CREATE TABLE IF NOT EXISTS {fqtn} (
            run_start TIMESTAMP NOT NULL,
            timestamp TIMESTAMP NOT NULL,
            source STRING NOT NULL,
            level STRING NOT NULL,
            action STRING NOT NULL,
            details STRING,
            trigger_type STRING
        )";
        await RetryAsync(c => Client().ExecuteQueryAsync(create, null, cancellationToken: c), ct);

        // columns, types and each row array are positional and must keep the same order.
        var columns = new[] { "run_start", "timestamp", "source", "level", "action", "details", "trigger_type" };
        var types = new[]
        {
            GenericType.DateTimeOffset, GenericType.DateTimeOffset, GenericType.Varchar, GenericType.Varchar,
            GenericType.Varchar, GenericType.Varchar, GenericType.Varchar,
        };
        // SpecifyKind labels the values as UTC without shifting them. Null Details and TriggerType
        // become empty strings, so those columns get "" rather than NULL from this path.
        var rows = entries.Select(e => new object?[]
        {
            DateTime.SpecifyKind(e.RunStartUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(e.TimestampUtc, DateTimeKind.Utc),
            e.Source.ToString(),
            e.Level.ToString(),
            e.Action,
            e.Details ?? "",
            e.TriggerType ?? "",
        }).ToList();

        // Parks any in-progress data load so BulkInsertAsync sees null and opens a separate load
        // bound to the logs table, which the commit then disposes.
        var pending = _defaultLoad;
        _defaultLoad = null;
        try
        {
            await BulkInsertAsync(schemaName, SyncRuntime.LogsTable, columns, types, rows, ct);
            await CommitBulkLoadAsync(schemaName, SyncRuntime.LogsTable, ct);
        }
        finally
        {
            // Disposes a logs load left open when the insert threw before the commit, then
            // restores the parked data load so a running bulk load can continue.
            if (_defaultLoad != null) await _defaultLoad.DisposeAsync();
            _defaultLoad = pending;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The open load is disposed without commit before the write client it uses; the write
        // client is disposed only if its type implements IDisposable.
        if (_defaultLoad != null) { await _defaultLoad.DisposeAsync(); _defaultLoad = null; }
        if (_writeClient is IDisposable writerDisposable) writerDisposable.Dispose();
        _client?.Dispose();
    }

    private static BigQueryDbType ParseBigQueryDbType(string s)
    {
        // Matching is case-insensitive, so "integer" becomes INTEGER and maps to Int64; any
        // unrecognised name falls back to String.
        return s.ToUpperInvariant() switch
        {
            "BOOL" or "BOOLEAN" => BigQueryDbType.Bool,
            "INT64" or "INT" or "INTEGER" or "SMALLINT" or "TINYINT" or "BYTEINT" => BigQueryDbType.Int64,
            "FLOAT64" or "FLOAT" => BigQueryDbType.Float64,
            "NUMERIC" => BigQueryDbType.Numeric,
            "BIGNUMERIC" => BigQueryDbType.BigNumeric,
            "STRING" => BigQueryDbType.String,
            "BYTES" => BigQueryDbType.Bytes,
            "DATE" => BigQueryDbType.Date,
            "TIME" => BigQueryDbType.Time,
            "DATETIME" => BigQueryDbType.DateTime,
            "TIMESTAMP" => BigQueryDbType.Timestamp,
            "JSON" => BigQueryDbType.Json,
            _ => BigQueryDbType.String,
        };
    }

    /// <summary>
    /// Backslashes are doubled before backticks are escaped, so the added escape characters are not
    /// doubled again: a\b`c becomes a\\b\`c. null becomes an empty string.
    /// </summary>
    private static string EscapeIdentifier(string? s) =>
        (s ?? "").Replace("\\", "\\\\").Replace("`", "\\`");

    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan WriteStreamMaxDelay = TimeSpan.FromSeconds(60);
    /// <summary>
    /// RetryAsync makes at most this many calls of the operation in total.
    /// </summary>
    private const int MaxAttempts = 6;
    private const int WriteStreamMaxAttempts = 8;

    /// <summary>
    /// Non-API exceptions count as transient only when they are TimeoutException. For API errors,
    /// the status codes are checked first, then each detailed error's reason and message, then the
    /// top-level message.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        // BigQuery rate-limit and server errors can surface either as an HTTP status
        // (429/500/502/503/504) or, for the 403 "Exceeded rate limits" cases, as
        // a rateLimitExceeded error inside the JSON error body with HttpStatusCode 403.
        if (ex is Google.GoogleApiException api)
        {
            if (api.HttpStatusCode == HttpStatusCode.TooManyRequests ||
                api.HttpStatusCode == HttpStatusCode.InternalServerError ||
                api.HttpStatusCode == HttpStatusCode.BadGateway ||
                api.HttpStatusCode == HttpStatusCode.ServiceUnavailable ||
                api.HttpStatusCode == HttpStatusCode.GatewayTimeout)
            {
                return true;
            }
            var errors = api.Error?.Errors;
            if (errors != null && errors.Any(e => IsTransientReason(e.Reason) || MentionsRateLimit(e.Message)))
                return true;
            if (MentionsRateLimit(api.Message)) return true;
            return false;
        }
        return ex is TimeoutException;
    }

    /// <summary>
    /// BigQuery "Exceeded rate limits: ..." errors carry one of these reason
    /// codes in the error body. They are server-side rate limits (concurrent
    /// mutation cap on a table, or jobs concurrency/rate cap) and resolve once
    /// in-flight jobs complete, so they are safe to retry with backoff.
    /// </summary>
    private static bool IsTransientReason(string? reason) =>
        reason is "rateLimitExceeded" or "backendError" or "internalError"
                  or "jobRateLimitExceeded" or "jobBackendError" or "jobInternalError";

    private static bool IsTransientGrpc(Grpc.Core.StatusCode code) => code switch
    {
        Grpc.Core.StatusCode.ResourceExhausted => true,
        Grpc.Core.StatusCode.Unavailable => true,
        Grpc.Core.StatusCode.NotFound => true,
        Grpc.Core.StatusCode.Internal => true,
        _ => false,
    };

    /// <summary>
    /// Case-insensitive substring match, so any message containing "Rate limit" qualifies.
    /// </summary>
    private static bool MentionsRateLimit(string? message) =>
        message != null && (message.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
            || message.Contains("exceeded rate limits", StringComparison.OrdinalIgnoreCase));

    private static async Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> op, CancellationToken ct)
    {
        // Waits follow failures 1 to 5 only: about 2, 4, 8, 16 and 32 seconds plus jitter. The 60
        // s cap is never reached with six attempts, and a failure on attempt 6 fails the filter
        // and propagates.
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try { return await op(ct); }
            catch (Exception ex) when (attempt < MaxAttempts && !ct.IsCancellationRequested && IsTransient(ex))
            {
                // Errors that are not transient, or that occur after cancellation was requested,
                // skip this handler and propagate at once.
                var backoff = TimeSpan.FromMilliseconds(
                    Math.Min(BaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1),
                             MaxDelay.TotalMilliseconds));
                // Adds 0 to 999 ms of random delay, taken from the thread-safe shared Random.
                var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
                // Cancellation during the wait ends the delay with a TaskCanceledException instead
                // of retrying.
                await Task.Delay(backoff + jitter, ct);
            }
        }
        return await op(ct);
    }

    /// <summary>
    /// Adapts operations that have no result to the generic overload by returning null, so both
    /// share the same attempt and backoff rules.
    /// </summary>
    private static Task RetryAsync(Func<CancellationToken, Task> op, CancellationToken ct) =>
        RetryAsync<object?>(async c => { await op(c); return null; }, ct);
}
