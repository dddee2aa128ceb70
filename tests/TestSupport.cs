/*
 * Supplies the shared test plumbing: a throwaway data folder wired in through environment
 * variables, helpers that run SQL on the local PostgreSQL server, and a base class that builds a
 * seeded source database and an empty warehouse for each test instance. Field initializers run in
 * order, so the variables are set before either database is created; Dispose clears them and drops
 * both databases. Configure writes config.json through ConfigStore, Send handles one command
 * in-process, and SyncAsync pairs sync-now with get-logs to return one run's log text.
 */
using System.Diagnostics;
using Npgsql;
using System.Text.Json;
using RalriDor.Core.Configuration;
using RalriDor.Core.Ipc;
using RalriDor.Core.Models;
using Xunit;

// Tests share process-wide environment variables (RALRIDOR_*) and the fixed pipe name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriDor.Tests;

/// <summary>A fresh data folder with RALRIDOR_CONFIG / DATA / LOGS pointed into it.</summary>
public sealed class TempEnv : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the temp path, named with a GUID so it does not
    /// clash with folders from other runs.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ralridor-test-" + Guid.NewGuid().ToString("N"));
    public string ConfigPath => Path.Combine(Dir, "config.json");
    public string LogsDir => Path.Combine(Dir, "logs");

    public TempEnv()
    {
        Directory.CreateDirectory(Dir);
        // The three variables point into this folder until Dispose clears them.
        Environment.SetEnvironmentVariable("RALRIDOR_CONFIG", ConfigPath);
        Environment.SetEnvironmentVariable("RALRIDOR_DATA", Dir);
        Environment.SetEnvironmentVariable("RALRIDOR_LOGS", LogsDir);
    }

    /// <summary>Runs the built ralridor command with this environment.</summary>
    public (int Code, string Out, string Err) Cli(string? stdin, params string[] args)
    {
        // Runs ralridor.dll from the test output folder through dotnet, with all three standard
        // streams redirected.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ralridor.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (stdin != null) p.StandardInput.Write(stdin);
        // Closing stdin after the optional write signals end of input, so a command that reads
        // stdin does not hang.
        p.StandardInput.Close();
        // Both output streams are read asynchronously before WaitForExit, so a child that fills
        // one pipe buffer cannot stall while the test waits for it to exit.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose()
    {
        // Clearing the variables keeps later tests from pointing at a deleted folder; a failed
        // delete is ignored so Dispose does not throw.
        foreach (var v in new[] { "RALRIDOR_CONFIG", "RALRIDOR_DATA", "RALRIDOR_LOGS" }) Environment.SetEnvironmentVariable(v, null);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>The local PostgreSQL server the tests use (RALRIDOR_TEST_PG overrides it).</summary>
public static class Pg
{
    /// <summary>
    /// A new builder on every access, so Open can set Database and Pooling on its own copy.
    /// </summary>
    public static NpgsqlConnectionStringBuilder Server => new(
        Environment.GetEnvironmentVariable("RALRIDOR_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres");

    public static string CreateDatabase(string prefix)
    {
        // Appends the first 8 hex digits of a GUID, as in src_ followed by eight hex characters;
        // the name is quoted in the SQL.
        var name = prefix + "_" + Guid.NewGuid().ToString("N")[..8];
        // Creates and drops run from the postgres database, because a database cannot be dropped
        // by a session connected to it.
        Exec("postgres", $"CREATE DATABASE \"{name}\"");
        return name;
    }

    /// <summary>
    /// WITH (FORCE) ends other sessions on the database first, and IF EXISTS makes a repeated drop
    /// do nothing.
    /// </summary>
    public static void DropDatabase(string name) => Exec("postgres", $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");

    public static void Exec(string db, string sql)
    {
        using var conn = Open(db);
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    public static object? Scalar(string db, string sql)
    {
        using var conn = Open(db);
        using var cmd = new NpgsqlCommand(sql, conn);
        // Returns the first column of the first row, or null when there is none; COUNT(*) is
        // bigint, which is why the asserts compare with 0L and 3L.
        return cmd.ExecuteScalar();
    }

    public static NpgsqlConnection Open(string db)
    {
        var b = Server;
        b.Database = db;
        // With pooling off, disposing the connection closes its server session, so no idle session
        // stays attached to a database that is about to be dropped.
        b.Pooling = false;
        var conn = new NpgsqlConnection(b.ConnectionString);
        conn.Open();
        return conn;
    }
}

/// <summary>
/// A config.json in a TempEnv whose pipelines read an ODBC source (a PostgreSQL database made for
/// the test, schema "app") into a Postgres warehouse database made for the test.
/// </summary>
public abstract class SourceAndWarehouse : IDisposable
{

    protected readonly TempEnv _env = new();
    /// <summary>
    /// Field initializers run in declaration order before the constructor body: the TempEnv first,
    /// then the two databases.
    /// </summary>
    protected readonly string _source = Pg.CreateDatabase("src");
    protected readonly string _warehouse = Pg.CreateDatabase("wh");

    protected SourceAndWarehouse()
    {
        // orders covers many column types and includes one mostly-null row, lines has a two-column
        // key, and the views give one unique id, one duplicated id and one missing id.
        Pg.Exec(_source, """
            CREATE SCHEMA app;
            CREATE TABLE app.orders (id integer PRIMARY KEY, amount numeric(10,2), placed timestamp, paid boolean, note text, blob bytea,
                                     big bigint, ratio float8, day date, at_time time, stamp timestamptz, uid uuid, doc json);
            INSERT INTO app.orders VALUES
              (1, 10.50, '2024-01-02 03:04:05', true, 'first', '\x0102', 9000000000, 0.5, '2024-01-02', '03:04:05', '2024-01-02 03:04:05+00',
               'a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11', '{"a":1}'),
              (2, 20, '2024-02-03 04:05:06', false, null, null, null, null, null, null, null, null, null),
              (3, 3.25, null, null, 'third', '\xff', 1, 2, '2024-03-04', null, null, null, null);
            CREATE TABLE app.lines (order_id integer, line_no integer, qty integer, PRIMARY KEY (order_id, line_no));
            INSERT INTO app.lines VALUES (1,1,5),(1,2,6),(2,1,7);
            CREATE VIEW app.v_good AS SELECT id, note FROM app.orders;
            CREATE VIEW app.v_dup AS SELECT 1 AS id UNION ALL SELECT 1;
            CREATE VIEW app.v_noid AS SELECT note FROM app.orders;
            """);
    }

    public virtual void Dispose()
    {
        _env.Dispose();
        Pg.DropDatabase(_source);
        Pg.DropDatabase(_warehouse);
    }

    /// <summary>
    /// The doubled braces produce the literal {PostgreSQL Unicode} driver name; the credentials
    /// come from the same server settings that Pg uses.
    /// </summary>
    protected string OdbcConnectionString(string db) =>
        $"Driver={{PostgreSQL Unicode}};Server={Pg.Server.Host};Port={Pg.Server.Port};Database={db};Uid={Pg.Server.Username};Pwd={Pg.Server.Password};";

    protected void Configure(Action<AppConfig> edit, int pipelineId = 1)
    {
        // Loads the pipeline's existing config, so settings from an earlier Configure in the same
        // test persist unless they are reset below.
        var store = new ConfigStore(_env.ConfigPath, pipelineId);
        var cfg = store.LoadDecrypted();
        // These source and target fields are reset on every call before edit runs, so an edit can
        // override any of them.
        cfg.Source.DbType = "ODBC";
        cfg.Source.ConnectionString = OdbcConnectionString(_source);
        cfg.Source.DbName = _source;
        cfg.Source.SchemaName = "app";
        cfg.Target.Hostname = Pg.Server.Host!;
        cfg.Target.Port = Pg.Server.Port;
        cfg.Target.Username = Pg.Server.Username!;
        cfg.Target.Password = Pg.Server.Password!;
        cfg.Target.DbName = _warehouse;
        cfg.Target.SchemaName = "wh";
        edit(cfg);
        store.Save(cfg);
    }


    /// <summary>
    /// A new dispatcher per command handles the request directly, with no pipe in between.
    /// </summary>
    protected static Task<IpcResponse> Send(string command) =>
        new IpcDispatcher(new PipelineRegistry(null), null).HandleAsync(new IpcRequest { Command = command }, CancellationToken.None);

    /// <summary>One whole run; returns that run's part of the log (runs in the same second share a file).</summary>
    protected static async Task<string> SyncAsync()
    {
        // Fails the test on an error or on any failed table.
        var r = await Send("sync-now");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(0, JsonDocument.Parse(r.Payload!).RootElement.GetProperty("TablesFailed").GetInt32());
        var log = (await Send("get-logs")).Payload!;
        // Keeps the text from the last "Pipeline started" onward; if that text is absent,
        // LastIndexOf returns -1 and the range throws.
        return log[log.LastIndexOf("Pipeline started", StringComparison.Ordinal)..];
    }
}
