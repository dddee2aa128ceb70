using System.Diagnostics;
using System.Reflection;
using RalriDor.Core.Configuration;
using RalriDor.Core.Logging;
using RalriDor.Core.Models;
using RalriDor.Core.Sources;
using RalriDor.Core.Targets;
using System.Security.Principal;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// Runs one end-to-end sync for the pipeline held by the store: source and target connectors, then
/// schema, data and metadata stages, with a diagnostic log per run.
/// </summary>
public sealed class PipelineRunner
{
    private readonly ConfigStore _store;

    public PipelineRunner(ConfigStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Emit a startup diagnostics block: agent version + the running
    /// process's name and ID. Critical for support — when a user sends
    /// us a log, this is the first thing we look at to confirm which
    /// binary produced it.
    /// </summary>
    private static void LogAgentAndProcess(RunLogger log)
    {
        try
        {
            var asm = typeof(PipelineRunner).Assembly;
            var infoVer = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var fileVer = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            var version = asm.GetName().Version?.ToString();
            // Prefers the informational version, then the file version, then the assembly version.
            var ver = infoVer ?? fileVer ?? version ?? "unknown";

            // Any failure here, including reading MainModule, only logs a warning and never stops
            // the sync.
            using var proc = Process.GetCurrentProcess();
            log.Info(LogSource.Agent, "Agent",
                $"RalriDor v{ver} • process={proc.ProcessName} pid={proc.Id} exe={proc.MainModule?.FileName ?? "?"}");
        }
        catch (Exception ex)
        {
            log.Warning(LogSource.Pipeline, "Agent", "Could not read agent version: " + ex.Message);
        }
    }

    private static string FormatDuration(TimeSpan elapsed)
    {
        // A negative span, for example from a clock adjustment, is shown as zero.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // The hour count comes from TotalHours, so runs past a day don't wrap. For example, 1 day
        // 1 h 2 m 3 s formats as "25 hours, 2 minutes, 3 seconds".
        var hours = (int)elapsed.TotalHours;
        return $"{hours} hours, {elapsed.Minutes} minutes, {elapsed.Seconds} seconds";
    }

    private static void LogProcessIdentity(RunLogger log, AppConfig config)
    {
        // WindowsIdentity is Windows-only, so other platforms log nothing here.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var identity = WindowsIdentity.GetCurrent().Name;
            log.Info(LogSource.Pipeline, "Process identity", "Running as " + identity);

            // Diagnostic for the most common cause of "Test connection works
            // but Sync says the source is unavailable": the service is running
            // as a machine account (NT AUTHORITY\SYSTEM or a `$`-suffixed
            // gMSA) so Windows Authentication impersonates that account, not
            // the one that ran the test. Surface this clearly so the fix
            // (set the service to Log On as a domain/local user with DB
            // access) is obvious from the log without guesswork.
            if (!string.Equals(config.Source.AuthMode, "WindowsAuth", StringComparison.OrdinalIgnoreCase))
                return;

            // This is a name-based match and only leads to a warning, never a refusal to run.
            bool isMachineAccount =
                identity.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase) ||
                identity.EndsWith("$", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("LOCAL SERVICE", StringComparison.OrdinalIgnoreCase);

            if (isMachineAccount)
            {
                log.Warning(LogSource.Pipeline, "Windows Auth + machine account",
                    $"The RalriDor service is running as '{identity}', which typically has no SQL Server access. " +
                    "Change the service log-on account via services.msc → RalriDor → Properties → Log On → " +
                    "'This account' → (a Windows user with database access), then restart the service. " +
                    "The Source-tab Test connection works because the UI process runs as the logged-in user — " +
                    "Sync runs as the service identity instead.");
            }
        }
        catch (Exception ex)
        {
            log.Warning(LogSource.Pipeline, "Process identity", "Could not read WindowsIdentity: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Connector factories — map config DbType strings onto concrete
    // connector instances
    // ------------------------------------------------------------------
    public static ISource BuildSource(SourceConfig src) => src.DbType switch
    {
        "SQL Server" => new SourceSqlServer(src),
        "ODBC"       => new SourceOdbc(src),
        _ => throw new NotSupportedException($"Source DB type '{src.DbType}' is not supported yet"),
    };

    /// <summary>
    /// The match is exact and case-sensitive. Unknown types throw, and RunAsync reports that as a
    /// pipeline failure because both factories are called inside its try.
    /// </summary>
    public static ITarget BuildTarget(TargetConfig tgt) => tgt.DbType switch
    {
        "Postgres" => new TargetPostgres(tgt),
        "Bigquery" or "BigQuery" or "Selvidor" => new TargetBigQuery(tgt),
        _ => throw new NotSupportedException($"Target DB type '{tgt.DbType}' is not supported yet"),
    };

    /// <summary>
    /// Failures and cancellation inside the sync stages come back as fields of the result rather
    /// than as exceptions. Config loading and logger creation sit outside that try.
    /// </summary>
    public async Task<PipelineRunResult> RunAsync(CancellationToken ct, SyncTrigger trigger = SyncTrigger.Manual)
    {
        var result = new PipelineRunResult { StartedUtc = DateTime.UtcNow };

        // One sync at a time for this pipeline, gated on the pipeline_id.
        // Held for the whole run (and released on any exit path via the
        // using-dispose).
        using var gate = SyncGate.TryAcquire(_store.PipelineId);
        // Returns before the logger is created, so a run refused by the gate writes no log of its
        // own.
        if (!gate.Acquired)
        {
            result.AlreadyRunning = true;
            result.ErrorMessage = "A sync is already running";
            result.FinishedUtc = DateTime.UtcNow;
            return result;
        }

        // Trigger stated explicitly so failure reasons read unambiguously
        string triggerLabel = trigger == SyncTrigger.Scheduled ? "scheduled" : "manual";

        // One log folder per pipeline (keyed on pipeline_id, labelled with the
        // pipeline name).
        string logDir = RunLogger.PipelineLogDirectory(_store.PipelineId, _store.GetPipelineName());
        using var log = new RunLogger(logDir, triggerLabel);
        // The gate's warning is held until a logger exists to write it.
        if (gate.Warning is { } lockWarning)
            log.Warning(LogSource.Pipeline, "Sync lock", lockWarning);

        var config = _store.LoadDecrypted();

        // Scheduled trigger + the scheduling toggle off → nothing to do.
        // Manual ("Sync now") runs always execute.
        if (trigger == SyncTrigger.Scheduled && !config.Settings.ScheduledSyncEnabled)
        {
            log.Info(LogSource.Pipeline, "Scheduled sync disabled", "Settings.ScheduledSyncEnabled=false; skipping");
            // A skipped scheduled run reports success with zero tables processed.
            result.Success = true;
            result.FinishedUtc = DateTime.UtcNow;
            return result;
        }

        log.Info(LogSource.Pipeline, "Pipeline started", $"trigger={triggerLabel} source={config.Source.Type} target={config.Target.DbType}");

        // Diagnostics block — write once per sync so it's immediately
        // obvious (in the log file) whether the machine is on the new
        // agent and which process did the work.
        LogAgentAndProcess(log);

        // Process identity diagnostics — catches the most common Windows-Auth
        // gotcha (service running as NT AUTHORITY\SYSTEM instead of the user
        // whose credentials the Test button uses on the Source tab).
        LogProcessIdentity(log, config);

        MetadataSyncer? metadataSyncer = null;
        // Declared outside the try so the finally block can dispose it after a failure.
        ITarget? target = null;

        try
        {
            var source = BuildSource(config.Source);
            target = BuildTarget(config.Target);

            // Target-side metadata; its log flush is handed to the
            // schema/data syncers so logs are written mid-run.
            metadataSyncer = new MetadataSyncer(target, config, log);

            var schemaMgr = new SchemaManager(source, target, config, log);
            var listing = await schemaMgr.SynchronizeAsync(ct, metadataSyncer.SyncLogsAsync);

            // Persist any config changes made during the schema work.
            _store.Save(config);

            var dataSyncer = new DataSyncer(source, target, config, log);
            var tablesFailed = await dataSyncer.SyncAllAsync(listing, ct, metadataSyncer.SyncLogsAsync);

            // Sync final config snapshot.
            await metadataSyncer.SyncConfigAsync(ct);

            result.TablesProcessed = listing.Count;
            // Schema-stage failures count toward the total, so success needs both stages clean.
            result.TablesFailed = tablesFailed + schemaMgr.SchemaSyncFailures;
            result.Success = result.TablesFailed == 0;

            log.Info(LogSource.Pipeline, "Pipeline finished", $"tables={listing.Count} failed={result.TablesFailed} duration={FormatDuration(DateTime.UtcNow - result.StartedUtc)}");
        }
        catch (OperationCanceledException)
        {
            // This catch must stay ahead of the general Exception catch. Otherwise cancellation
            // would be logged as a failure.
            log.Warning(LogSource.Pipeline, "Pipeline cancelled", "duration=" + FormatDuration(DateTime.UtcNow - result.StartedUtc));
            result.Success = false;
            result.ErrorMessage = "Cancelled";
        }
        catch (Exception ex)
        {
            log.Error(LogSource.Pipeline, "Pipeline failed", $"duration={FormatDuration(DateTime.UtcNow - result.StartedUtc)} {ex}");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            result.FinishedUtc = DateTime.UtcNow;

            // Saves again after the data stage or after a failure, so later config changes
            // persist. The error is swallowed so the run's own result stands.
            try { _store.Save(config); } catch { /* never mask the original failure */ }

            if (metadataSyncer != null)
            {
                // Uses CancellationToken.None so the final log flush still runs when the run
                // itself was cancelled.
                try { await metadataSyncer.SyncLogsAsync(CancellationToken.None); }
                catch { /* never mask the original result */ }
            }

            if (target is IAsyncDisposable asyncTarget)
            {
                try { await asyncTarget.DisposeAsync(); }
                catch { /* swallow */ }
            }
        }

        return result;
    }
}
