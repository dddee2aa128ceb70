/*
 * Runs the ralridor command against a temporary environment with no service running and checks its
 * exit codes, standard output and standard error for the config and pipeline commands. Results are
 * checked both through the command's own output and by reading config.json back with ConfigStore
 * or PipelineRegistry. The exit codes asserted are 0 for success, 1 for a bad argument or unknown
 * pipeline, and 2 for a set-config file that does not exist.
 */
using System.Text.Json;
using RalriDor.Core.Configuration;
using Xunit;

namespace RalriDor.Tests;

/// <summary>The ralridor command with no service running, on a fresh config.json.</summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each fact gets its own TempEnv
    /// and config.json, and no state carries over between tests.
    /// </summary>
    private readonly TempEnv _env = new();

    public void Dispose() => _env.Dispose();

    [Fact]
    public void ConfigPathHelpAndUnknownCommand()
    {
        var path = _env.Cli(null, "config-path");
        Assert.Equal((0, _env.ConfigPath), (path.Code, path.Out.Trim()));
        var help = _env.Cli(null, "help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Commands:", help.Out);
        var unknown = _env.Cli(null, "frobnicate");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown command: frobnicate", unknown.Err);
    }

    [Fact]
    public void GetConfigShowsSecretsEncrypted()
    {
        // get-config prints the password with the enc:v1: prefix, while LoadDecrypted on the same
        // file still yields hunter2. So the stored value is encrypted, and it can be decrypted
        // back.
        Assert.Equal(0, _env.Cli(null, "patch-config", "target.password=hunter2").Code);
        var get = _env.Cli(null, "get-config");
        Assert.Equal(0, get.Code);
        var password = JsonDocument.Parse(get.Out).RootElement.GetProperty("target").GetProperty("password").GetString()!;
        Assert.StartsWith("enc:v1:", password);
        Assert.Equal("hunter2", new ConfigStore(_env.ConfigPath).LoadDecrypted().Target.Password);
    }

    [Fact]
    public void SetConfigFromFileAndStdinTakesDefaultsForMissingFields()
    {
        var file = Path.Combine(_env.Dir, "new.json");
        // Only two source fields are given, so the rest must come back as defaults, for example
        // schema dbo and frequency daily.
        File.WriteAllText(file, """{"source":{"hostname":"db1","port":2000}}""");
        Assert.Equal(0, _env.Cli(null, "set-config", file).Code);
        var cfg = new ConfigStore(_env.ConfigPath).Load();
        Assert.Equal(("db1", 2000, "dbo", "daily"), (cfg.Source.Hostname, cfg.Source.Port, cfg.Source.SchemaName, cfg.Settings.SyncFrequency));

        // The JSON passed as Cli's first argument is what set-config reads when given "-". It
        // replaces the whole config rather than merging, so the source hostname from the first
        // call is back to empty and the port to 1433.
        Assert.Equal(0, _env.Cli("""{"target":{"hostname":"wh"}}""", "set-config", "-").Code);
        cfg = new ConfigStore(_env.ConfigPath).Load();
        Assert.Equal(("", 1433, "wh"), (cfg.Source.Hostname, cfg.Source.Port, cfg.Target.Hostname));

        // A file that does not exist gives exit code 2, which differs from the 1 used for bad
        // arguments.
        Assert.Equal(2, _env.Cli(null, "set-config", Path.Combine(_env.Dir, "missing.json")).Code);
    }

    [Fact]
    public void PatchConfigChangesOnlyTheDottedKeys()
    {
        // Its exit code is not checked; it only seeds a value that the next patch must leave
        // alone.
        _env.Cli(null, "patch-config", "source.hostname=src");
        var patch = _env.Cli(null, "patch-config", "source.port=1434", "settings.sync_logs=true");
        Assert.Equal(0, patch.Code);
        var cfg = new ConfigStore(_env.ConfigPath).Load();
        // SyncConfig stays at its default of false, which shows that keys not named in the patch
        // keep their values.
        Assert.Equal((1434, true, "src", false), (cfg.Source.Port, cfg.Settings.SyncLogs, cfg.Source.Hostname, cfg.Settings.SyncConfig));

        var bad = _env.Cli(null, "patch-config", "badpatch");
        Assert.Equal(1, bad.Code);
        Assert.Contains("expected key=value", bad.Err);
    }

    [Fact]
    public void PipelinesStatusLogsAndPipelineSelector()
    {
        // The registry writes the same config.json that the command reads, so the second pipeline
        // is visible to the CLI without a service.
        var registry = new PipelineRegistry(_env.ConfigPath);
        registry.AddPipeline("Second one");

        var list = JsonDocument.Parse(_env.Cli(null, "pipelines").Out).RootElement;
        Assert.Equal(new[] { "Default pipeline", "Second one" }, list.EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        Assert.All(list.EnumerateArray(), e => Assert.False(e.GetProperty("running").GetBoolean()));

        // --pipeline takes an id here before the command, and a name after the command in the logs
        // call below.
        var status = _env.Cli(null, "--pipeline", "2", "status");
        Assert.Equal(0, status.Code);
        Assert.False(JsonDocument.Parse(status.Out).RootElement.GetProperty("running").GetBoolean());

        var logs = _env.Cli(null, "logs", "--pipeline", "Second one");
        // A pipeline that has never run gives empty logs rather than an error.
        Assert.Equal((0, ""), (logs.Code, logs.Out.Trim()));

        var unknown = _env.Cli(null, "--pipeline", "nope", "status");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Pipeline 'nope' not found", unknown.Err);
    }
}
