// Stand-in for Google.Cloud.BigQuery.V2 in this project's build (see the README): not Google's
// code. Only the members that RalriDor calls, backed by PostgreSQL through Warehouse.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.BigQuery.StandIn;
using Npgsql;
using Data = Google.Apis.Bigquery.v2.Data;

namespace Google.Cloud.BigQuery.V2;

public enum BigQueryDbType { String, Int64, Float64, Bool, Bytes, Numeric, BigNumeric, Date, Time, DateTime, Timestamp, Json }

public enum BigQueryFieldMode { Nullable, Required, Repeated }

public enum WriteDisposition { WriteAppend, WriteEmpty, WriteIfEmpty, WriteTruncate }

public enum CreateDisposition { CreateIfNeeded, NeverCreate }

public sealed class ListDatasetsOptions { public int? PageSize { get; set; } }
public sealed class GetDatasetOptions { }
public sealed class CreateDatasetOptions { }
public sealed class GetTableOptions { }
public sealed class CreateTableOptions { }
public sealed class DeleteTableOptions { }
public sealed class QueryOptions { }
public sealed class GetQueryResultsOptions { }
public sealed class GetJobOptions { }
public sealed class BigQueryParameter { }

public sealed class UploadJsonOptions
{
    public WriteDisposition? WriteDisposition { get; set; }
    public CreateDisposition? CreateDisposition { get; set; }
}

public sealed class TableSchemaBuilder
{
    private readonly List<Data.TableFieldSchema> _fields = new();

    public void Add(string name, BigQueryDbType type, BigQueryFieldMode mode) =>
        _fields.Add(new Data.TableFieldSchema { Name = name, Type = type.ToString().ToUpperInvariant(), Mode = mode.ToString().ToUpperInvariant() });

    public Data.TableSchema Build() => new() { Fields = _fields.ToList() };
}

public sealed class BigQueryDataset
{
    public BigQueryDataset(string datasetId) => DatasetId = datasetId;
    public string DatasetId { get; }
}

public sealed class BigQueryTable
{
    public BigQueryTable(Data.TableSchema schema) => Schema = schema;
    public Data.TableSchema Schema { get; }
}

public sealed class BigQueryRow
{
    private readonly Dictionary<string, object?> _values;
    internal BigQueryRow(Dictionary<string, object?> values) => _values = values;
    public object? this[string name] => _values[name];
}

public sealed class BigQueryResults : IEnumerable<BigQueryRow>
{
    private readonly List<BigQueryRow> _rows;
    internal BigQueryResults(List<BigQueryRow> rows) => _rows = rows;
    public IEnumerator<BigQueryRow> GetEnumerator() => _rows.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A load job; the stand-in runs it when it is created.</summary>
public sealed class BigQueryJob
{
    private readonly string? _error;
    internal BigQueryJob(string? error) => _error = error;

    public Task<BigQueryJob> PollUntilCompletedAsync(GetJobOptions? options = null, Google.Api.Gax.PollSettings? pollSettings = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(this);

    public BigQueryJob ThrowOnAnyError() =>
        _error is null ? this : throw Warehouse.Error(HttpStatusCode.BadRequest, "invalid", _error);
}

public sealed class BigQueryClient : IDisposable
{
    private readonly string _projectId;

    private BigQueryClient(string projectId) => _projectId = projectId;

    /// <summary>
    /// Unlike the real BigQueryClient.Create, which accepts a null credential and falls back to
    /// application default credentials, this stub throws on null. Otherwise it ignores the
    /// credential.
    /// </summary>
    public static BigQueryClient Create(string projectId, GoogleCredential credential)
    {
        _ = credential ?? throw new ArgumentNullException(nameof(credential));
        return new BigQueryClient(projectId);
    }

    private async Task<T> WithConnectionAsync<T>(Func<NpgsqlConnection, Task<T>> op, CancellationToken ct)
    {
        await using var conn = await Warehouse.OpenAsync(_projectId, ct);
        return await Warehouse.RunAsync(() => op(conn));
    }

    private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, params object[] values)
    {
        var cmd = new NpgsqlCommand(sql, conn);
        foreach (var v in values) cmd.Parameters.Add(new NpgsqlParameter { Value = v });
        return cmd;
    }

    public async IAsyncEnumerable<BigQueryDataset> ListDatasetsAsync(ListDatasetsOptions? options = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var names = await WithConnectionAsync(async conn =>
        {
            // PageSize here caps the whole listing as a SQL LIMIT, so only one page is ever
            // returned. In the real client it sets only the page size, and enumeration continues
            // across pages.
            await using var cmd = Command(conn,
                "SELECT nspname FROM pg_namespace WHERE nspname NOT LIKE 'pg\\_%' AND nspname <> 'information_schema' ORDER BY 1 LIMIT $1",
                options?.PageSize ?? int.MaxValue);
            var list = new List<string>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) list.Add(reader.GetString(0));
            return list;
        }, ct);
        foreach (var name in names) yield return new BigQueryDataset(name);
    }

    public Task<BigQueryDataset> GetDatasetAsync(string datasetId, GetDatasetOptions? options = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            await using var cmd = Command(conn, "SELECT 1 FROM pg_namespace WHERE nspname = $1", datasetId);
            return await cmd.ExecuteScalarAsync(cancellationToken) is null
                ? throw Warehouse.NotFound($"Not found: Dataset {_projectId}:{datasetId}")
                : new BigQueryDataset(datasetId);
        }, cancellationToken);

    /// <summary>
    /// The Dataset resource, Location included, is ignored, whereas the real client sends it with
    /// the create request.
    /// </summary>
    public Task<BigQueryDataset> CreateDatasetAsync(string datasetId, Data.Dataset resource, CreateDatasetOptions? options = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            await using var cmd = Command(conn, "CREATE SCHEMA " + Warehouse.Quote(datasetId));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            return new BigQueryDataset(datasetId);
        }, cancellationToken);

    public Task<BigQueryTable> GetTableAsync(string datasetId, string tableId, GetTableOptions? options = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            var columns = await Warehouse.ColumnsAsync(conn, Warehouse.Qualify(datasetId, tableId), cancellationToken)
                          ?? throw Warehouse.NotFound($"Not found: Table {_projectId}:{datasetId}.{tableId}");
            var schema = new Data.TableSchema();
            foreach (var (name, type) in columns)
                schema.Fields.Add(new Data.TableFieldSchema { Name = name, Type = Warehouse.BigQueryType(type) });
            return new BigQueryTable(schema);
        }, cancellationToken);

    public Task<BigQueryTable> CreateTableAsync(string datasetId, string tableId, Data.TableSchema schema, CreateTableOptions? options = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            var columns = schema.Fields.Select(f => Warehouse.Quote(f.Name) + " " + Warehouse.PostgresType(f.Type) +
                                                    (f.Mode == "REQUIRED" ? " NOT NULL" : ""));
            await using var cmd = Command(conn, $"CREATE TABLE {Warehouse.Qualify(datasetId, tableId)} ({string.Join(", ", columns)})");
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            return new BigQueryTable(schema);
        }, cancellationToken);

    public Task DeleteTableAsync(string datasetId, string tableId, DeleteTableOptions? options = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            await using var cmd = Command(conn, "DROP TABLE " + Warehouse.Qualify(datasetId, tableId));
            return await cmd.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Parameters and options are ignored, and the SQL is rewritten by Warehouse.Translate before
    /// it runs. The real client binds the parameters and runs the query in BigQuery.
    /// </summary>
    public Task<BigQueryResults> ExecuteQueryAsync(string sql, IEnumerable<BigQueryParameter>? parameters, QueryOptions? queryOptions = null,
        GetQueryResultsOptions? resultsOptions = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            await using var cmd = Command(conn, Warehouse.Translate(sql));
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            var rows = new List<BigQueryRow>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++) values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(new BigQueryRow(values));
            }
            return new BigQueryResults(rows);
        }, cancellationToken);

    /// <summary>Loads newline-delimited JSON rows into an existing table, one transaction per job.</summary>
    public Task<BigQueryJob> UploadJsonAsync(string datasetId, string tableId, Data.TableSchema? schema, Stream input,
        UploadJsonOptions? options = null, CancellationToken cancellationToken = default) =>
        WithConnectionAsync(async conn =>
        {
            var table = Warehouse.Qualify(datasetId, tableId);
            // A missing table fails the job even when CreateDisposition is CreateIfNeeded, and the
            // schema argument is never read. A real load job would create the table from that
            // schema.
            if (await Warehouse.ColumnsAsync(conn, table, cancellationToken) is null)
                return new BigQueryJob($"Not found: Table {_projectId}:{datasetId}.{tableId}");

            await using var tx = await conn.BeginTransactionAsync(cancellationToken);
            // Only WriteIfEmpty is honoured: WriteTruncate still appends here, whereas BigQuery
            // replaces the table's data.
            if (options?.WriteDisposition == WriteDisposition.WriteIfEmpty)
            {
                await using var any = Command(conn, $"SELECT EXISTS (SELECT 1 FROM {table})");
                if ((bool)(await any.ExecuteScalarAsync(cancellationToken))!)
                    return new BigQueryJob($"Already Exists: Table {_projectId}:{datasetId}.{tableId} is not empty");
            }
            using var lines = new StreamReader(input);
            while (await lines.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                using var _ = JsonDocument.Parse(line);
                await using var insert = Command(conn, Warehouse.InsertJsonRow(table), line);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            await tx.CommitAsync(cancellationToken);
            return new BigQueryJob(null);
        }, cancellationToken);

    public void Dispose() { }
}
