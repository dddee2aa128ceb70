/*
 * Starts the service as a separate dotnet process and drives it through the ralridor command. The
 * tests cover triggered and scheduled syncs, stops, queuing under max_concurrent_pipelines, and
 * shutdown on SIGTERM. The source and warehouse databases, Configure, SyncAsync and _env come from
 * SourceAndWarehouse. Each test configures first, starts the service, and stops it in a finally
 * block. Waits poll status or PostgreSQL views up to a deadline rather than sleeping for a fixed
 * time, except for one pause that checks a state still holds.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using RalriDor.Core.Configuration;
using RalriDor.Core.Ipc;
using Xunit;

namespace RalriDor.Tests;

/// <summary>The service started as a process, with the ralridor command talking to it over the pipe.</summary>
public sealed class ServiceTests : SourceAndWarehouse
{
    private Process StartService()
    {
        // The service is not ready when Process.Start returns. The loop below probes every 100 ms,
        // each probe with a 200 ms limit, and fails after 20 seconds.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalriDor.Service.dll"));
        var service = Process.Start(psi)!;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!new IpcClient().IsServiceReachableAsync(200).Result)
        {
            Assert.True(DateTime.UtcNow < deadline, "service did not open its pipe");
            Thread.Sleep(100);
        }
        return service;
    }

    private static void Terminate(Process service)
    {
        // SIGTERM, sent through the kill command, lets the service shut itself down, unlike
        // Process.Kill, which ends it at once on Unix. The exit code 0 check depends on that
        // orderly shutdown.
        Process.Start("kill", $"-TERM {service.Id}")!.WaitForExit();
        Assert.True(service.WaitForExit(15000), "service did not stop on SIGTERM");
        Assert.Equal(0, service.ExitCode);
    }

    /// <summary>
    /// Selects a pipeline by id and parses the JSON printed by the status command.
    /// </summary>
    private JsonElement Status(string pipeline = "1") => JsonDocument.Parse(_env.Cli(null, "--pipeline", pipeline, "status").Out).RootElement;

    private static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// pg_sleep runs once for each of the 6 rows, so reading the view takes about 6 seconds. That
    /// is long enough to see the run in progress, or to stop it.
    /// </summary>
    private void AddSlowView() =>
        Pg.Exec(_source, "CREATE VIEW app.v_slow AS SELECT g AS id FROM generate_series(1, 6) g WHERE pg_sleep(1) IS NOT NULL");

    [Fact]
    public async Task SyncStopDuringTheOnlyTableAndSecondSyncThroughThePipeThenCtrlCFallsBack()
    {
        // The only table; the warehouse slows its COPY per row, so the stop lands mid-COPY.
        Pg.Exec(_source, "CREATE SCHEMA solo; CREATE TABLE solo.events AS SELECT g AS id FROM generate_series(1, 2000) g");
        // SyncLogs is on so that the run's log lines reach wh.__logs, which the test queries after
        // the stop.
        Configure(c => { c.Source.SchemaName = "solo"; c.Settings.SyncLogs = true; });
        // A first in-process sync creates wh.events, which the trigger below needs before the
        // service starts.
        await SyncAsync();
        Pg.Exec(_warehouse, "CREATE FUNCTION wh.slow() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN PERFORM pg_sleep(0.005); RETURN NEW; END $$; " +
                            "CREATE TRIGGER slow BEFORE INSERT ON wh.events FOR EACH ROW EXECUTE FUNCTION wh.slow()");
        var service = StartService();
        try
        {
            // sync returns once the run is triggered, while the run itself carries on in the
            // service.
            Assert.Equal("Triggered", _env.Cli(null, "sync").Out.Trim());
            WaitFor(() => Status().GetProperty("running").GetBoolean());
            var list = JsonDocument.Parse(_env.Cli(null, "pipelines").Out).RootElement[0];
            Assert.True(list.GetProperty("running").GetBoolean());
            // While a run is in progress, the pipelines list still reports the next scheduled run
            // as a string.
            Assert.Equal(JsonValueKind.String, list.GetProperty("nextRunUtc").ValueKind);

            // A second trigger of the same pipeline is refused with exit code 1 rather than
            // queued.
            var second = _env.Cli(null, "sync");
            Assert.Equal(1, second.Code);
            Assert.Contains("A sync is already running", second.Err);

            // pg_stat_progress_copy has a row only while a COPY runs, so this proves the run
            // reached the load before stop is sent.
            WaitFor(() => (long)Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM pg_stat_progress_copy WHERE datname = current_database()")! > 0);
            Assert.Equal("Stopping", _env.Cli(null, "stop").Out.Trim());
            WaitFor(() => Status().GetProperty("lastResult").ValueKind == JsonValueKind.Object);
            // The stop is recorded as a result whose ErrorMessage is Cancelled, and the log must
            // contain no ERROR lines.
            Assert.Equal("Cancelled", Status().GetProperty("lastResult").GetProperty("ErrorMessage").GetString());
            var log = _env.Cli(null, "logs").Out;
            Assert.Contains("Pipeline cancelled", log);
            Assert.DoesNotContain("ERROR", log);
            // The lines shipped for the cancelled run, found through its run_start, must include
            // the truncate step, so lines logged before the stop were shipped too.
            var shipped = Pg.Scalar(_warehouse, "SELECT string_agg(action, '|') FROM wh.__logs WHERE run_start = " +
                                                        "(SELECT run_start FROM wh.__logs WHERE action = 'Pipeline cancelled')") as string;
            Assert.Contains("Truncate events", shipped);

            // A stop while the source's statement runs (held here by a lock on its table) also ends Cancelled.
            using (var holder = Pg.Open(_source))
            using (var hold = holder.BeginTransaction())
            {
                // LOCK TABLE holds the lock until the transaction ends when the using block
                // closes, so the sync's read of solo.events has to wait.
                new NpgsqlCommand("LOCK TABLE solo.events", holder, hold).ExecuteNonQuery();
                Assert.Equal("Triggered", _env.Cli(null, "sync").Out.Trim());
                // A session waiting on a lock in this database is the sync's query, blocked by
                // LOCK TABLE.
                WaitFor(() => (long)Pg.Scalar(_source, "SELECT COUNT(*) FROM pg_stat_activity WHERE wait_event_type = 'Lock' AND datname = current_database()")! > 0);
                Assert.Equal("Stopping", _env.Cli(null, "stop").Out.Trim());
                // This runs while the lock is still held, so the stop has to interrupt the blocked
                // query rather than wait for it to finish.
                WaitFor(() => !Status().GetProperty("running").GetBoolean());
            }
            Assert.Equal("Cancelled", Status().GetProperty("lastResult").GetProperty("ErrorMessage").GetString());
            Assert.DoesNotContain("ERROR", _env.Cli(null, "logs").Out);
            // There are two cancelled runs in total, one for each stop.
            Assert.Equal(2L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.__logs WHERE action = 'Pipeline cancelled'"));

            // With nothing running, stop fails with exit code 1.
            var idle = _env.Cli(null, "stop");
            Assert.Equal(1, idle.Code);
            Assert.Contains("No sync is running", idle.Err);
            // patch-config still succeeds while the service is up, and the change is written to
            // config.json.
            Assert.Equal(0, _env.Cli(null, "patch-config", "source.port=1434").Code);
            Assert.Equal(1434, new ConfigStore(_env.ConfigPath).Load().Source.Port);
        }
        finally
        {
            Terminate(service);
        }
        // With the service gone, stop has no service to reach and reports that there is no
        // scheduler in the command's own process.
        var fallback = _env.Cli(null, "stop");
        Assert.Contains("No scheduler in this process", fallback.Err);
    }

    [Fact]
    public void ScheduledRunsFireOrAreSkippedWhenDisabled()
    {
        // Pipeline 2 is scheduled for the same time as pipeline 1, but with scheduled sync
        // disabled.
        new PipelineRegistry(_env.ConfigPath).AddPipeline("Disabled");
        // Eight seconds ahead leaves time for the service to start before the scheduled moment,
        // which is given as HH:mm:ss in UTC.
        var start = DateTime.UtcNow.AddSeconds(8).ToString("HH:mm:ss");
        Configure(c => c.Settings.SyncStartTimeUtc = start);
        Configure(c => { c.Settings.SyncStartTimeUtc = start; c.Settings.ScheduledSyncEnabled = false; }, pipelineId: 2);
        var service = StartService();
        try
        {
            // Both pipelines must record a result, pipeline 2 included even though its scheduled
            // sync is disabled. The wait allows up to 45 seconds.
            WaitFor(() => Status("1").GetProperty("lastResult").ValueKind == JsonValueKind.Object &&
                          Status("2").GetProperty("lastResult").ValueKind == JsonValueKind.Object, seconds: 45);
            var ran = _env.Cli(null, "logs").Out;
            Assert.Contains("trigger=scheduled", ran);
            Assert.Contains("Synced orders", ran);
            Assert.Contains("Scheduled sync disabled", _env.Cli(null, "--pipeline", "2", "logs").Out);
            // The scheduled run of pipeline 1 wrote 3 rows into wh.lines.
            Assert.Equal(3L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh.lines"));
        }
        finally
        {
            Terminate(service);
        }
    }

    [Fact]
    public void MaxConcurrentPipelinesQueuesTheSecondRun()
    {
        // With views included, each run has to read the slow view, which keeps it busy for several
        // seconds.
        AddSlowView();
        new PipelineRegistry(_env.ConfigPath).AddPipeline("Second");
        Configure(c => c.Source.IncludeViews = true);
        // Pipeline 2 writes to wh2, so the two pipelines share no target tables and its cancelled
        // log line can be counted on its own.
        Configure(c => { c.Source.IncludeViews = true; c.Target.SchemaName = "wh2"; c.Settings.SyncLogs = true; }, pipelineId: 2);
        var root = JsonNode.Parse(File.ReadAllText(_env.ConfigPath))!.AsObject();
        // A limit of 1 allows only one pipeline to run at a time.
        root["max_concurrent_pipelines"] = 1;
        File.WriteAllText(_env.ConfigPath, root.ToJsonString());

        var service = StartService();
        try
        {
            Assert.Equal("Triggered", _env.Cli(null, "sync").Out.Trim());
            WaitFor(() => Status("1").GetProperty("running").GetBoolean());
            Assert.Equal("Triggered", _env.Cli(null, "--pipeline", "2", "sync").Out.Trim());
            // Pipeline 1 is still reading the slow view after this pause, so pipeline 2 must still
            // be queued rather than running.
            Thread.Sleep(3000);
            var list = JsonDocument.Parse(_env.Cli(null, "pipelines").Out).RootElement;
            Assert.Equal((true, false), (list[0].GetProperty("running").GetBoolean(), list[0].GetProperty("queued").GetBoolean()));
            Assert.Equal((false, true), (list[1].GetProperty("running").GetBoolean(), list[1].GetProperty("queued").GetBoolean()));
            // Stopping pipeline 1 frees the only slot, and the queued run of pipeline 2 must then
            // start.
            _env.Cli(null, "stop");
            WaitFor(() => Status("2").GetProperty("running").GetBoolean());
        }
        finally
        {
            Terminate(service);
        }
        // SIGTERM cancels the run in flight, and the service waits for it to ship its last log lines.
        Assert.Equal(1L, Pg.Scalar(_warehouse, "SELECT COUNT(*) FROM wh2.__logs WHERE action = 'Pipeline cancelled'"));
    }
}
