using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RalriDor.Core.Configuration;
using RalriDor.Core.Ipc;
using RalriDor.Core.Models;
using Xunit;

namespace RalriDor.Tests;

/// <summary>
/// SourceSqlServer against the SQL Server stand-in (stubs/SqlServerStandIn, started here), whose
/// databases are the PostgreSQL databases the tests create; runs go through IpcDispatcher as the
/// CLI joins it.
/// </summary>
public sealed class SqlServerTests : SourceAndWarehouse
{
    private readonly Process _standIn;
    private readonly int _port;

    public SqlServerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SqlServerStandIn.dll"));
        psi.Environment["SQLSERVER_STANDIN_PORT"] = _port.ToString();
        _standIn = Process.Start(psi)!;
        _standIn.StandardOutput.ReadLine();
    }

    public override void Dispose()
    {
        _standIn.Kill();
        _standIn.WaitForExit();
        base.Dispose();
    }

    private void ConfigureSqlServer(Action<AppConfig> edit) => Configure(c =>
    {
        c.Source.DbType = "SQL Server";
        // host,port is the form SqlClient accepts for a port in its data source.
        c.Source.Hostname = $"127.0.0.1,{_port}";
        c.Source.AuthMode = "SqlAuth";
        // The PostgreSQL credentials serve as the SQL Server login. With a wrong password, the
        // first test expects a SQL Server login failure.
        c.Source.Username = Pg.Server.Username!;
        c.Source.Password = Pg.Server.Password!;
        edit(c);
    });

    [Fact]
    public async Task TestSourceListsTablesAndRefusesAWrongPassword()
    {
        ConfigureSqlServer(c => c.Source.IncludeViews = true);
        Assert.Equal("ok", (await Send("test-source")).Payload);
        // Tables and views come back as one sorted JSON array of bare names.
        Assert.Equal("""["lines","orders","v_dup","v_good","v_noid"]""", (await Send("list-source-tables")).Payload);

        ConfigureSqlServer(c => c.Source.Password = "wrong");
        var bad = await Send("test-source");
        Assert.False(bad.Ok);
        // The error text is the exception type name followed by its message.
        Assert.Equal("SqlException: Login failed for user 'postgres'.", bad.Error);
    }

    [Fact]
    public async Task SingleModeKeepsTypesEndToEndAndSyncsAViewWithAnId()
    {
        // (max) values that run across the stand-in's packets, up to 20,000 characters and 10,000 bytes.
        Pg.Exec(_source, "CREATE TABLE app.p_text (id integer PRIMARY KEY, t text, b bytea); " +
                         "INSERT INTO app.p_text SELECT i, repeat(md5(i::text), 1 + i % 19), null FROM generate_series(1, 3000) i; " +
                         "UPDATE app.p_text SET t = repeat('x', 20000), b = decode(repeat('ab', 10000), 'hex') WHERE id = 7;");
        ConfigureSqlServer(c => c.Source.IncludeViews = true);
        var log = await SyncAsync();
        Assert.Contains("Synced orders | source=3 target=3", log);
        Assert.Contains("Synced p_text | source=3000 target=3000", log);
        const string digest = "SELECT md5(string_agg(id || t, ',' ORDER BY id)) FROM {0}.p_text";
        // The md5 of every id and text value, joined in id order, must match exactly between
        // source and warehouse.
        Assert.Equal(Pg.Scalar(_source, string.Format(digest, "app")), Pg.Scalar(_warehouse, string.Format(digest, "wh")));
        // varbinary(max) lands as base64 text.
        Assert.Equal(Pg.Scalar(_source, "SELECT md5(b) FROM app.p_text WHERE id = 7"), Pg.Scalar(_warehouse, "SELECT md5(decode(b, 'base64')) FROM wh.p_text WHERE id = 7"));
        Assert.Contains("Synced v_good | source=3 target=3", log);
        Assert.Contains("Composite primary key", log);
        var types = Pg.Scalar(_warehouse, "SELECT string_agg(data_type, ',' ORDER BY ordinal_position) FROM information_schema.columns " +
                                          "WHERE table_schema = 'wh' AND table_name = 'orders' AND column_name IN ('id', 'amount', 'placed', 'paid', 'stamp', 'uid', 'day')");
        // The columns are ordered by position in the table, not by the IN list, so the expected
        // string follows the column order of orders.
        Assert.Equal("integer,numeric,timestamp without time zone,boolean,date,timestamp with time zone,uuid", types);
        Assert.Equal("10.50|2024-01-02 03:04:05|t|2024-01-02|a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11", Pg.Scalar(_warehouse,
            "SELECT concat_ws('|', amount, placed, paid, day, uid) FROM wh.orders WHERE id = 1"));
        // A second sync must find the target columns already matching, so no column is altered.
        Assert.DoesNotContain("Alter column", await SyncAsync());
    }

    [Fact]
    public async Task AllDatabasesMergeAndSeparateWithKeywordFilters()
    {
        var second = _source + "_b";
        Pg.Exec("postgres", $"CREATE DATABASE \"{second}\"");
        try
        {
            Pg.Exec(second, "CREATE SCHEMA app; CREATE TABLE app.lines (order_id integer, line_no integer, qty integer, PRIMARY KEY (order_id, line_no)); " +
                            "INSERT INTO app.lines VALUES (1,1,50); CREATE TABLE app.skipped (id integer);");
            ConfigureSqlServer(c =>
            {
                c.Source.SyncMode = "all";
                c.Source.MultiDbStrategy = "merge";
                // The database keyword is the first database's name, and the second database's
                // name starts with it. Both databases are synced, as the counts below show.
                c.Source.DbIncludeKeywords = _source;
                c.Source.SchemaIncludeKeywords = "app";
                c.Source.TableIncludeKeywords = "lines";
            });
            var merged = await SyncAsync();
            // The 4 rows are 3 from the first database and 1 from the second, the same counts the
            // separate run reports below.
            Assert.Contains("Synced lines | source=4 target=4", merged);
            Assert.Equal(50, Pg.Scalar(_warehouse, $"SELECT qty FROM wh.lines WHERE source_db = '{second}' AND source_schema = 'app'"));
            // In merge mode the primary key starts with source_db and source_schema, so equal keys
            // from different databases stay distinct rows.
            Assert.Equal("source_db,source_schema,order_id,line_no", Pg.Scalar(_warehouse,
                "SELECT string_agg(a.attname, ',' ORDER BY array_position(i.indkey, a.attnum)) FROM pg_index i " +
                "JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey) WHERE i.indrelid = 'wh.lines'::regclass AND i.indisprimary"));

            // A database that fails discovery for one run keeps its mappings.
            Pg.Exec("postgres", $"ALTER DATABASE \"{second}\" ALLOW_CONNECTIONS false");
            // Refusing new connections and ending the existing ones makes discovery of the second
            // database fail on this run.
            Pg.Exec("postgres", $"SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = '{second}'");
            await Send("sync-now");
            Assert.Contains($"ERROR [Source] Discover database {second}", (await Send("get-logs")).Payload);
            // The failure is logged as an error, yet the table mappings for that database stay in
            // config.json.
            Assert.Contains(new ConfigStore(_env.ConfigPath).Load().TableMappings, m => m.SourceDbName == second);
            Pg.Exec("postgres", $"ALTER DATABASE \"{second}\" ALLOW_CONNECTIONS true");
            // Clears SqlClient's pooled connections from the failed run, so the next sync opens
            // new ones.
            Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();

            ConfigureSqlServer(c => { c.Source.MultiDbStrategy = "separate"; c.Target.SchemaName = "sep"; });
            var separate = await SyncAsync();
            // Separate mode names each table database_schema_table and writes it into the sep
            // schema.
            Assert.Contains($"Synced {_source}_app_lines | source=3 target=3", separate);
            Assert.Contains($"Synced {second}_app_lines | source=1 target=1", separate);
            // Tables that do not match the lines keyword, such as skipped and orders, are created
            // in no schema at all.
            Assert.Equal(0L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM information_schema.tables WHERE table_name LIKE '%skipped%' OR table_name LIKE '%orders%'"));
        }
        finally
        {
            // The test created this database itself, so it drops it in finally even when an
            // assertion fails.
            Pg.DropDatabase(second);
        }
    }
}
