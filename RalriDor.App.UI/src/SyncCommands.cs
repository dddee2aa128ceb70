using RalriDor.Core.Configuration;
using RalriDor.Core.Pipeline;
using RalriDor.Core.Scheduling;

namespace RalriDor.App.UI;

/// <summary>
/// Sync now / Stop for the window and the tray menu. With a scheduler in this process the run is
/// queued on it; without one (the tray app registers none) the pipeline runs here, as the logged-in
/// user, and Stop cancels that run. Each outcome is reported through the callback.
/// </summary>
public sealed class SyncCommands
{
    private readonly ConfigStore _store;
    private readonly SyncScheduler? _scheduler;
    private CancellationTokenSource? _run;

    public SyncCommands(ConfigStore store, SyncScheduler? scheduler)
    {
        _store = store;
        _scheduler = scheduler;
    }

    public bool IsRunning => _scheduler?.IsRunning(_store.PipelineId) ?? _run != null;

    public async Task TriggerAsync(Action<string> report)
    {
        if (_scheduler != null)
        {
            report(_scheduler.TriggerNow(_store.PipelineId) ? "Sync triggered." : "A sync is already running");
            return;
        }
        if (_run != null)
        {
            report("A sync is already running");
            return;
        }

        _run = new CancellationTokenSource();
        report("Sync started…");
        try
        {
            var token = _run.Token;
            var result = await Task.Run(() => new PipelineRunner(_store).RunAsync(token, SyncTrigger.Manual));
            report(result.Success
                ? $"Sync finished: {result.TablesProcessed} table(s)."
                : $"Sync {(result.ErrorMessage == "Cancelled" ? "cancelled" : "failed")}: {result.ErrorMessage ?? $"{result.TablesFailed} table(s) failed"}");
        }
        catch (Exception ex)
        {
            report("Sync failed: " + ex.Message);
        }
        finally
        {
            _run.Dispose();
            _run = null;
        }
    }

    public Task StopAsync(Action<string> report)
    {
        var stopping = _scheduler?.Cancel(_store.PipelineId) ?? (_run != null);
        _run?.Cancel();
        report(stopping ? "Stopping…" : "No sync is running");
        return Task.CompletedTask;
    }
}
