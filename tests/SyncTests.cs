/*
 * Drives whole sync runs in-process through the shared Send and SyncAsync helpers, against the
 * source and warehouse databases that SourceAndWarehouse creates for each test. Results are
 * checked by querying PostgreSQL directly. Each test calls Configure before its first Send, and
 * that call rewrites config.json, so later commands in the same test see those settings until the
 * next Configure. The tests cover connection checks, type mapping, view filtering, schema drift,
 * merged multi-schema loads, target errors, and a BigQuery target whose tables are read back from
 * a PostgreSQL database created under the project name.
 */
using System.Text.Json;
using RalriDor.Core.Configuration;
using RalriDor.Core.Ipc;
using RalriDor.Core.Models;
using Xunit;

namespace RalriDor.Tests;

/// <summary>
/// Whole runs as the CLI joins them (IpcDispatcher with no service): an ODBC source on a PostgreSQL
/// database that the test creates, into a Postgres or BigQuery (stand-in) warehouse.
/// </summary>
public sealed class SyncTests : SourceAndWarehouse
{
    /// <summary>
    /// Returns information_schema's data_type name for a column in schema wh of the given database,
    /// such as "timestamp with time zone". Table and column are spliced into the SQL text, so they
    /// must be plain identifiers taken from the tests.
    /// </summary>
    private string ColumnType(string db, string table, string column) => (string)Pg.Scalar(db,
        $"SELECT data_type FROM information_schema.columns WHERE table_schema = 'wh' AND table_name = '{table}' AND column_name = '{column}'")!;

    [Fact]
    public async Task OdbcSourceTestsAndListsTables()
    {
        // An empty edit still writes the base ODBC source and Postgres target settings, so the
        // test starts from a known config.
        Configure(_ => { });
        Assert.Equal("ok", (await Send("test-source")).Payload);
        // By default only the two base tables are listed, in name order; the three views in schema
        // app appear once IncludeViews is set.
        Assert.Equal("""["lines","orders"]""", (await Send("list-source-tables")).Payload);
        Configure(c => c.Source.IncludeViews = true);
        Assert.Equal("""["lines","orders","v_dup","v_good","v_noid"]""", (await Send("list-source-tables")).Payload);

        // Replacing "Pwd=" with "Pwd=wrong" puts "wrong" in front of the real password, so the
        // login fails and the server's message comes back in Error.
        Configure(c => c.Source.ConnectionString = OdbcConnectionString(_source).Replace("Pwd=", "Pwd=wrong"));
        var bad = await Send("test-source");
        Assert.False(bad.Ok);
        Assert.Contains("password authentication failed", bad.Error);
    }

    [Fact]
    public async Task OdbcToPostgresCopiesEveryTableKeepsTypesAndFollowsDrift()
    {
        Configure(c =>
        {
            c.Source.IncludeViews = true;
            // With prefix "raw", source table orders becomes target table raw_orders, joined by an
            // underscore.
            c.Target.TablePrefix = "raw";
            // With BatchSize 2, the three orders rows load in two batches, so the log holds a
            // batch entry at 2 rows before the final count of 3.
            c.Settings.BatchSize = 2;
            // These two switches make the run fill the __config and __logs tables in the warehouse
            // schema, which are checked below.
            c.Settings.SyncConfig = c.Settings.SyncLogs = true;
        });
        var log = await SyncAsync();
        Assert.Contains("Synced raw_orders | source=3 target=3", log);
        Assert.Contains($"Insert batch raw_orders | {_source}.app.orders rows so far: 2", log);
        Assert.Contains("Synced raw_lines | source=3 target=3", log);
        Assert.Contains("Synced raw_v_good | source=3 target=3", log);
        // v_dup returns id 1 twice and v_noid has no id column, so both are skipped with these
        // messages; only v_good, with a unique id, is copied.
        Assert.Contains("View id column not unique", log);
        Assert.Contains("View missing id column", log);
        Assert.Equal(0L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM information_schema.tables WHERE table_name LIKE 'raw_v_%' AND table_name <> 'raw_v_good'"));
        // Each source type maps to its PostgreSQL counterpart, for example numeric(10,2) to
        // numeric, timestamptz to timestamp with time zone, and uuid to uuid.
        var types = new[] { "id", "amount", "placed", "paid", "note", "blob", "big", "stamp", "uid" }.Select(c => ColumnType(_warehouse, "raw_orders", c));
        Assert.Equal(new[] { "integer", "numeric", "timestamp without time zone", "boolean", "text", "bytea", "bigint", "timestamp with time zone", "uuid" }, types);
        // Values survive the copy: 10.50 keeps its scale, bytea prints in hex as \x0102, and
        // 9000000000 needs bigint because it exceeds the integer range.
        Assert.Equal("10.50|2024-01-02 03:04:05|t|\\x0102|9000000000", Pg.Scalar(_warehouse,
            "SELECT concat_ws('|', amount, placed, paid, blob, big) FROM wh.raw_orders WHERE id = 1"));
        // The config copy in __config holds "***" for the target password, not the real value.
        Assert.Equal(1L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.__config WHERE config->'target'->>'password' = '***'"));
        Assert.True((long)Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.__logs WHERE action = 'Synced raw_orders'")! == 1);

        // A second run on unchanged schemas issues no DDL and leaves raw_orders at 3 rows, so
        // reloading does not duplicate rows.
        var second = await SyncAsync();
        Assert.DoesNotContain("Alter column", second);
        Assert.DoesNotContain("Add column", second);
        Assert.DoesNotContain("Create target table", second);
        Assert.Equal(3L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.raw_orders"));

        // Three kinds of drift: a new column with a default, which PostgreSQL fills into the
        // existing rows; an integer column widened to numeric; and stamp changed from timestamptz
        // to timestamp.
        Pg.Exec(_source, "ALTER TABLE app.lines ADD COLUMN extra text DEFAULT 'x'; ALTER TABLE app.lines ALTER COLUMN qty TYPE numeric; " +
                         "ALTER TABLE app.orders ALTER COLUMN stamp TYPE timestamp;");
        var drift = await SyncAsync();
        Assert.Contains("Add column | wh.raw_lines.extra text", drift);
        Assert.Contains("Alter column type | wh.raw_lines.qty integer -> numeric", drift);
        // The target keeps timestamp with time zone for stamp, although the source column is now
        // plain timestamp.
        Assert.Equal("timestamp with time zone", ColumnType(_warehouse, "raw_orders", "stamp"));
        Assert.Equal("x", Pg.Scalar(_warehouse, "SELECT extra FROM wh.raw_lines LIMIT 1"));

        // A table that fails while its rows are read leaves the next table's load and the log rows intact.
        Pg.Exec(_source, "INSERT INTO app.lines VALUES (3, 1, 1e30)");
        // Sent directly rather than through SyncAsync, because SyncAsync fails the test whenever
        // TablesFailed is not zero.
        var failed = await Send("sync-now");
        Assert.Equal(1, JsonDocument.Parse(failed.Payload!).RootElement.GetProperty("TablesFailed").GetInt32());
        Assert.Equal(3L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.raw_orders"));
        // The failing table leaves exactly one log row under its "Sync table" action.
        Assert.Equal(1L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.__logs WHERE action = 'Sync table raw_lines'"));
    }

    [Fact]
    public async Task MergedTablesCarrySourceColumnsAndCompositeKey()
    {
        // Schema app2 holds a table with the same name and key as app.lines, plus one row.
        Pg.Exec(_source, "CREATE SCHEMA app2; CREATE TABLE app2.lines (order_id integer, line_no integer, qty integer, PRIMARY KEY (order_id, line_no)); " +
                         "INSERT INTO app2.lines VALUES (1,1,50);");
        Configure(c => { c.Source.SyncMode = "all"; c.Source.MultiDbStrategy = "merge"; c.Source.TableIncludeKeywords = "lines"; });
        var log = await SyncAsync();
        // 4 rows = 3 from app.lines + 1 from app2.lines, merged into a single target table named
        // lines with no prefix.
        Assert.Contains("Synced lines | source=4 target=4", log);
        // Every merged row carries source_db and source_schema, naming the database and schema it
        // came from.
        Assert.Equal(3L, Pg.Scalar(_warehouse, $"SELECT COUNT(*) FROM wh.lines WHERE source_db = '{_source}' AND source_schema = 'app'"));
        Assert.Equal(50, Pg.Scalar(_warehouse, "SELECT qty FROM wh.lines WHERE source_schema = 'app2'"));
        // The key columns are read from pg_index in key order via array_position over indkey. The
        // two source columns come before the table's own key, so the same key in two schemas stays
        // distinct.
        Assert.Equal("source_db,source_schema,order_id,line_no", Pg.Scalar(_warehouse,
            "SELECT string_agg(a.attname, ',' ORDER BY array_position(i.indkey, a.attnum)) FROM pg_index i " +
            "JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey) WHERE i.indrelid = 'wh.lines'::regclass AND i.indisprimary"));
    }

    [Fact]
    public async Task PostgresTargetConnectionErrors()
    {
        Configure(_ => { });
        Assert.Equal("ok", (await Send("test-target")).Payload);

        Configure(c => c.Target.Password = "wrong");
        var bad = await Send("test-target");
        Assert.False(bad.Ok);
        Assert.Contains("password authentication failed", bad.Error);

        Configure(c => { c.Target.Password = Pg.Server.Password!; c.Target.DbName = "no_such_db"; });
        var sync = await Send("sync-now");
        Assert.False(sync.Ok);
        // sync-now fails with a message that names the missing target database.
        Assert.Equal("Target database 'no_such_db' does not exist", sync.Error);
    }

    [Fact]
    public async Task BigQueryTargetLoadsThroughTheWriteStream()
    {
        // The project name is a PostgreSQL database created for this test, and the rows loaded by
        // the sync are read back from it.
        var project = Pg.CreateDatabase("bq");
        try
        {
            // Set before any command runs and cleared in finally, because environment variables
            // are process-wide.
            Environment.SetEnvironmentVariable("BIGQUERY_STANDIN_PG", Pg.Server.ConnectionString);
            Configure(c =>
            {
                c.Target.DbType = "Bigquery";
                c.Target.DbName = project;
                c.Target.Region = "EU";
                c.Target.Key = ServiceAccountKey();
                c.Settings.SyncConfig = c.Settings.SyncLogs = true;
            });
            Assert.Equal("ok", (await Send("test-target")).Payload);

            var log = await SyncAsync();
            // The wh schema does not exist yet in the new database, so the first run logs its
            // creation.
            Assert.Contains("Create target schema | Created 'wh'", log);
            Assert.Contains("Synced orders | source=3 target=3", log);
            // SET TIME ZONE 'UTC' fixes how timestamptz prints, so the expected +00 holds whatever
            // the server's time zone is.
            Assert.Equal("2024-01-02 03:04:05+00|a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11|\\x0102", Pg.Scalar(project,
                "SET TIME ZONE 'UTC'; SELECT concat_ws('|', stamp, uid, blob) FROM wh.orders WHERE id = 1"));
            // The key is masked as "***" in the saved config copy.
            Assert.Equal("***", Pg.Scalar(project, "SELECT config->'target'->>'key' FROM wh.__config"));
            Assert.True((long)Pg.Scalar(project, "SELECT COUNT(*) FROM wh.__logs")! > 10);

            Pg.Exec(_source, "ALTER TABLE app.lines ALTER COLUMN qty TYPE numeric");
            var second = await SyncAsync();
            // The drift log uses BigQuery type names (INT64 -> NUMERIC), while the stored column
            // reads back as numeric.
            Assert.Contains("Alter column type | wh.lines.qty INT64 -> NUMERIC", second);
            Assert.Contains("Synced lines | source=3 target=3", second);
            Assert.Equal("numeric", ColumnType(project, "lines", "qty"));

            // A key that is not valid JSON makes test-target fail.
            Configure(c => c.Target.Key = "{not a key");
            Assert.False((await Send("test-target")).Ok);
        }
        finally
        {
            // Runs even when an assert fails, so later tests see no leftover variable and the
            // extra database is dropped.
            Environment.SetEnvironmentVariable("BIGQUERY_STANDIN_PG", null);
            Pg.DropDatabase(project);
        }
    }

    /// <summary>A service-account key made for this run; nothing secret is committed.</summary>
    private static string ServiceAccountKey()
    {
        // Makes a new 2048-bit RSA key on each call and stores it as PKCS#8 PEM in private_key,
        // alongside the other fields of a service-account key file.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "test",
            ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "agent@test.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token",
        });
    }
}
