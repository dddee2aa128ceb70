using System.Diagnostics;
using Npgsql;
using Xunit;

// Tests share process-wide environment variables (RALRIDOR_*) and the fixed pipe name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriDor.Tests;

/// <summary>A fresh data folder with RALRIDOR_CONFIG / DATA / LOGS pointed into it.</summary>
public sealed class TempEnv : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ralridor-test-" + Guid.NewGuid().ToString("N"));
    public string ConfigPath => Path.Combine(Dir, "config.json");
    public string LogsDir => Path.Combine(Dir, "logs");

    public TempEnv()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("RALRIDOR_CONFIG", ConfigPath);
        Environment.SetEnvironmentVariable("RALRIDOR_DATA", Dir);
        Environment.SetEnvironmentVariable("RALRIDOR_LOGS", LogsDir);
    }

    /// <summary>Runs the built ralridor command with this environment.</summary>
    public (int Code, string Out, string Err) Cli(string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ralridor.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (stdin != null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose()
    {
        foreach (var v in new[] { "RALRIDOR_CONFIG", "RALRIDOR_DATA", "RALRIDOR_LOGS" }) Environment.SetEnvironmentVariable(v, null);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>The local PostgreSQL server the tests use (RALRIDOR_TEST_PG overrides it).</summary>
public static class Pg
{
    public static NpgsqlConnectionStringBuilder Server => new(
        Environment.GetEnvironmentVariable("RALRIDOR_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres");

    public static string CreateDatabase(string prefix)
    {
        var name = prefix + "_" + Guid.NewGuid().ToString("N")[..8];
        Exec("postgres", $"CREATE DATABASE \"{name}\"");
        return name;
    }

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
        return cmd.ExecuteScalar();
    }

    private static NpgsqlConnection Open(string db)
    {
        var b = Server;
        b.Database = db;
        b.Pooling = false;
        var conn = new NpgsqlConnection(b.ConnectionString);
        conn.Open();
        return conn;
    }
}
