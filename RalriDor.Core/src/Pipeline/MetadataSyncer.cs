using Google.Cloud.BigQuery.V2;
using System.Text.Json;
using RalriDor.Core.Logging;
using RalriDor.Core.Models;
using RalriDor.Core.Targets;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// Writes the run's resolved config (secrets redacted) and the
/// log transcript into the target's metadata tables — best-effort,
/// non-blocking. The log drain is watermarked: <c>PeekNew</c> returns the
/// unsent entries and <c>CommitDrain</c> moves past them only once the append
/// has succeeded.
/// </summary>
public sealed class MetadataSyncer
{
    private readonly ITarget _target;
    private readonly AppConfig _config;
    private readonly RunLogger _log;

    public MetadataSyncer(ITarget target, AppConfig config, RunLogger log)
    {
        _target = target;
        _config = config;
        _log = log;
    }

    public async Task SyncConfigAsync(CancellationToken ct)
    {
        if (!_config.Settings.SyncConfig) return;

        // Redact secrets before writing — the serialized config would
        // otherwise carry passwords, connection strings and keys
        var originalSourcePassword = _config.Source.Password;
        var originalConnString = _config.Source.ConnectionString;
        var originalTargetPassword = _config.Target.Password;
        var originalTargetKey = _config.Target.Key;
        string? json;
        try
        {
            _config.Source.Password = "***";
            _config.Source.ConnectionString = "***";
            _config.Target.Password = "***";
            _config.Target.Key = "***";
            // This serialises the shared config object itself, so anything reading _config while
            // the masks are in place sees "***".
            json = JsonSerializer.Serialize(_config);
        }
        catch (Exception ex)
        {
            _log.Error(LogSource.Target, "Sync config", ex.Message);
            return;
        }
        finally
        {
            _config.Source.Password = originalSourcePassword;
            _config.Source.ConnectionString = originalConnString;
            _config.Target.Password = originalTargetPassword;
            _config.Target.Key = originalTargetKey;
        }
        // The serializer does not return null for a non-null object; this only guards the nullable
        // declaration.
        if (json is null) return;

        try
        {
            await _target.UpsertConfigAsync(_config.Target.SchemaName, json, ct);
            _log.Info(LogSource.Target, "Sync config to __config", "");
        }
        catch (Exception ex)
        {
            _log.Error(LogSource.Target, "Sync config", ex.Message);
        }
    }

    public async Task SyncLogsAsync(CancellationToken ct)
    {
        if (!_config.Settings.SyncLogs) return;
        // The watermark is committed only after a successful append, so entries from a failed
        // append are sent again on the next call.
        var newLogs = _log.PeekNew(out int watermark);
        if (newLogs.Count == 0) return;

        try
        {
            await _target.AppendLogsAsync(_config.Target.SchemaName, newLogs, ct);
            _log.CommitDrain(watermark);
        }
        catch (Exception ex)
        {
            // This error is itself logged and gets shipped with the next successful drain.
            _log.Error(LogSource.Target, "Sync logs", ex.Message);
        }
    }
}
