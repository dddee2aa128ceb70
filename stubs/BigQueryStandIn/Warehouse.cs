// Stand-in for the Google BigQuery client packages in this project's build (see the README): not
// Google's code. A BigQuery project is the PostgreSQL database of that name on the server that
// BIGQUERY_STANDIN_PG points at, a dataset is a schema and a table a table.
using System.Net;
using System.Text.RegularExpressions;
using Npgsql;

namespace Google.Cloud.BigQuery.StandIn;

internal static class Warehouse
{
    /// <summary>Connection string of the PostgreSQL server (no database); the project names the database.</summary>
    public const string SettingName = "BIGQUERY_STANDIN_PG";

    public static async Task<NpgsqlConnection> OpenAsync(string projectId, CancellationToken ct)
    {
        var builder = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable(SettingName) ?? "Host=127.0.0.1;Username=postgres;Password=postgres")
        {
            Database = projectId,
        };
        var conn = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            await conn.OpenAsync(ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "3D000")
        {
            await conn.DisposeAsync();
            throw NotFound($"Project {projectId} not found");
        }
        return conn;
    }

    public static GoogleApiException NotFound(string message) => Error(HttpStatusCode.NotFound, "notFound", message);

    public static GoogleApiException Error(HttpStatusCode status, string reason, string message) =>
        new("bigquery", message)
        {
            HttpStatusCode = status,
            Error = new Google.Apis.Requests.RequestError
            {
                Code = (int)status,
                Message = message,
                Errors = new List<Google.Apis.Requests.SingleError> { new() { Reason = reason, Message = message } },
            },
        };

    /// <summary>Runs a command, turning a missing schema or table into the service's NotFound.</summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> op)
    {
        try
        {
            return await op();
        }
        catch (PostgresException ex) when (ex.SqlState is "42P01" or "3F000")
        {
            throw NotFound("Not found: " + ex.MessageText);
        }
        catch (PostgresException ex) when (ex.SqlState is "42P06" or "42P07")
        {
            throw Error(HttpStatusCode.Conflict, "duplicate", "Already Exists: " + ex.MessageText);
        }
        catch (PostgresException ex)
        {
            throw Error(HttpStatusCode.BadRequest, "invalidQuery", ex.MessageText);
        }
    }

    /// <summary>The table's columns as (name, PostgreSQL type) in order, or null when there is no such table.</summary>
    public static async Task<List<(string Name, string Type)>?> ColumnsAsync(NpgsqlConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "SELECT a.attname, format_type(a.atttypid, NULL) FROM pg_class c " +
            "LEFT JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped " +
            "WHERE c.oid = to_regclass($1) ORDER BY a.attnum", conn);
        cmd.Parameters.Add(new NpgsqlParameter { Value = table });
        var columns = new List<(string Name, string Type)>();
        var found = false;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            found = true;
            if (!reader.IsDBNull(0)) columns.Add((reader.GetString(0), reader.GetString(1)));
        }
        return found ? columns : null;
    }

    /// <summary>Inserts one row given as a JSON object keyed by column name (parameter $1).</summary>
    public static string InsertJsonRow(string table) =>
        $"INSERT INTO {table} SELECT * FROM json_populate_record(NULL::{table}, $1::json)";

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public static string Qualify(string dataset, string table) => Quote(dataset) + "." + Quote(table);

    private static readonly Dictionary<string, string> ToPostgres = new()
    {
        ["STRING"] = "text", ["INT64"] = "bigint", ["FLOAT64"] = "double precision", ["BOOL"] = "boolean",
        ["BYTES"] = "bytea", ["NUMERIC"] = "numeric", ["BIGNUMERIC"] = "numeric", ["DATE"] = "date",
        ["TIME"] = "time", ["DATETIME"] = "timestamp", ["TIMESTAMP"] = "timestamptz", ["JSON"] = "json",
    };

    private static readonly Dictionary<string, string> FromPostgres = new()
    {
        ["text"] = "STRING", ["bigint"] = "INT64", ["double precision"] = "FLOAT64", ["boolean"] = "BOOL",
        ["bytea"] = "BYTES", ["numeric"] = "NUMERIC", ["date"] = "DATE", ["time without time zone"] = "TIME",
        ["timestamp without time zone"] = "DATETIME", ["timestamp with time zone"] = "TIMESTAMP", ["json"] = "JSON",
    };

    public static string PostgresType(string bigQueryType) =>
        ToPostgres.TryGetValue(bigQueryType.ToUpperInvariant(), out var t) ? t : "text";

    public static string BigQueryType(string postgresType) =>
        FromPostgres.TryGetValue(postgresType, out var t) ? t : "STRING";

    private static readonly Regex NameOrType = new(@"`([^`]*)`|\b(STRING|INT64|FLOAT64|BOOL|BYTES|BIGNUMERIC|NUMERIC|DATETIME|DATE|TIMESTAMP|TIME|JSON)\b");

    /// <summary>
    /// Rewrites the GoogleSQL that the callers send for PostgreSQL: `project.dataset.table` and
    /// `column` names become quoted identifiers, and upper-case BigQuery type names their
    /// PostgreSQL types.
    /// </summary>
    public static string Translate(string sql) => NameOrType.Replace(sql, m =>
    {
        if (m.Groups[2].Success) return ToPostgres[m.Value];
        var parts = m.Groups[1].Value.Replace("\\`", "`").Replace("\\\\", "\\").Split('.');
        return string.Join(".", parts.Skip(Math.Max(0, parts.Length - 2)).Select(Quote));
    });
}
