using System.Globalization;
using System.Text.Json;
using RalriDor.Core.Configuration;
using RalriDor.Core.Logging;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Scheduling;

/// <summary>
/// Runs each pipeline in the registry independently on its own worker, so a
/// catalog of many pipelines never syncs one at a time.
///
/// Each pipeline has its own schedule, its own run state (a pipeline never
/// overlaps itself), its own config store, and its own in-flight
/// cancellation.
///
/// How a run starts:
///     Manual: <see cref="TriggerNow"/> queues that pipeline's run and wakes
///             the coordinator.
///     Auto:   once a pipeline's time arrives, it's queued and a small pool of
///             workers picks it up. The pool is bounded by the
///             max_concurrent_pipelines setting.
/// </summary>
public sealed class SyncScheduler
{
    private readonly PipelineRegistry _registry;
    private readonly string _configPath;
    private readonly Dictionary<int, PipelineSchedulerState> _states = new();
    private readonly object _lock = new();
    private readonly SemaphoreSlim _wake = new(0);

    public SyncScheduler(PipelineRegistry registry)
    {
        _registry = registry;
        _configPath = registry.ConfigPath;
    }

    /// <summary>Ids of every pipeline the scheduler currently knows about.</summary>
    public IReadOnlyList<int> KnownPipelineIds()
    {
        // The list is a copy taken under the lock, so callers can enumerate it while the
        // coordinator adds or removes pipelines.
        lock (_lock) return _states.Keys.ToList();
    }

    /// <summary>Current execution state of a pipeline (Idle / Queued / Running).</summary>
    public PipelineRunStatus GetStatus(int pipelineId)
    {
        lock (_lock)
        {
            // A pipeline the scheduler has not loaded yet, or one already dropped from the
            // registry, reports Idle rather than throwing.
            if (!_states.TryGetValue(pipelineId, out var st)) return PipelineRunStatus.Idle;
            if (st.IsRunning) return PipelineRunStatus.Running;
            if (st.Queued) return PipelineRunStatus.Queued;
            return PipelineRunStatus.Idle;
        }
    }

    /// <summary>Whether a pipeline is currently mid-run.</summary>
    public bool IsRunning(int pipelineId)
    {
        lock (_lock) return _states.TryGetValue(pipelineId, out var st) && st.IsRunning;
    }

    /// <summary>The last completed run for a pipeline, or null if it hasn't run.</summary>
    public PipelineRunResult? LastResult(int pipelineId)
    {
        lock (_lock) return _states.TryGetValue(pipelineId, out var st) ? st.LastResult : null;
    }

    /// <summary>When a pipeline's current/most-recent run began (UTC), or null.</summary>
    public DateTime? LastRunStartedUtc(int pipelineId)
    {
        lock (_lock) return _states.TryGetValue(pipelineId, out var st) ? st.LastRunStartedUtc : null;
    }

    /// <summary>The next scheduled auto-run for a pipeline (UTC), or null if unknown.</summary>
    public DateTime? NextRunScheduledUtc(int pipelineId)
    {
        lock (_lock) return _states.TryGetValue(pipelineId, out var st) ? st.NextScheduledRunUtc : null;
    }

    /// <summary>
    /// Manually trigger a run for one pipeline, ahead of its schedule. Single
    /// instance only: returns false if that pipeline is already running or
    /// already queued. Other pipelines are unaffected.
    /// </summary>
    public bool TriggerNow(int pipelineId)
    {
        lock (_lock)
        {
            if (!_states.TryGetValue(pipelineId, out var st)) return false;
            // ManualTrigger is checked too because a trigger stays pending until the coordinator's
            // next pass turns it into Queued; without it a second click before that pass would
            // overwrite the first.
            if (st.IsRunning || st.Queued || st.ManualTrigger.HasValue) return false;
            st.ManualTrigger = DateTime.UtcNow;
            // The coordinator otherwise sleeps up to 2 seconds between passes; the release lets it
            // return from WaitAsync immediately.
            _wake.Release(); // wake the coordinator so the run starts promptly
            return true;
        }
    }

    /// <summary>
    /// Cancel a pipeline's in-flight run. Returns false if it isn't running.
    /// </summary>
    public bool Cancel(int pipelineId)
    {
        lock (_lock)
        {
            if (!_states.TryGetValue(pipelineId, out var st) || st.RunCts is null) return false;
            // RunCts is disposed by the worker before it is cleared, and both happen under this
            // lock, so this catch only covers a token source disposed elsewhere.
            try { st.RunCts.Cancel(); }
            catch (ObjectDisposedException) { return false; } // run already finished
            return true;
        }
    }

    /// <summary>
    /// Next run at/after <paramref name="afterUtc"/> for the given settings.
    /// Public and static so it can be unit-tested without a live scheduler.
    /// </summary>
    public static DateTime ComputeNextRun(Settings settings, DateTime afterUtc)
    {
        // A null frequency means daily; matching is case-insensitive, so "Hourly" and "HOURLY"
        // both select hourly.
        var frequency = (settings.SyncFrequency ?? "daily").ToLowerInvariant();
        return frequency switch
        {
            "hourly" => ComputeNextHourly(afterUtc),
            "every_n_hours" => ComputeNextEveryNHours(afterUtc, settings.SyncIntervalHours),
            "weekly" => ComputeNextWeekly(afterUtc, settings.SyncDayOfWeek, ParseStartTime(settings.SyncStartTimeUtc)),
            "daily" => ComputeNextDaily(afterUtc, ParseStartTime(settings.SyncStartTimeUtc)),
            _ => LogUnrecognizedFrequencyAndFallBackToDaily(frequency, afterUtc, settings.SyncStartTimeUtc),
        };
    }

    /// <summary>
    /// An unrecognized <c>sync_frequency</c> falls back to "daily", with a
    /// warning written to the shared scheduler log on every call so a typo in
    /// one pipeline's settings leaves a trace.
    /// </summary>
    private static DateTime LogUnrecognizedFrequencyAndFallBackToDaily(string frequency, DateTime afterUtc, string startTimeUtc)
    {
        try
        {
            var dir = RunLogger.DefaultLogDirectory();
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "scheduler-warnings.log"),
                $"{DateTime.UtcNow:O} WARNING Unrecognized sync_frequency '{frequency}'; falling back to daily.{Environment.NewLine}");
        }
        catch
        {
            // best-effort logging
        }
        // The fallback uses the same start time as a real daily schedule, so only the frequency is
        // ignored.
        return ComputeNextDaily(afterUtc, ParseStartTime(startTimeUtc));
    }

    /// <summary>
    /// Writes a pipeline configuration load failure to the shared scheduler
    /// log. The caller throttles it to at most once every 15 minutes.
    /// </summary>
    private static void LogLoadFailure(Exception ex)
    {
        try
        {
            var dir = RunLogger.DefaultLogDirectory();
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "scheduler-warnings.log"),
                $"{DateTime.UtcNow:O} WARNING Could not load pipeline configuration " +
                $"({ex.GetType().Name}: {ex.Message}); scheduled syncs are paused until this is fixed. " +
                $"Retrying every ~15s (this message repeats at most every 15 minutes).{Environment.NewLine}");
        }
        catch
        {
            // best-effort logging
        }
    }

    private static DateTime ComputeNextDaily(DateTime afterUtc, TimeSpan time)
    {
        // If the start time is 03:00 and afterUtc is 03:00:00 exactly, the candidate is not
        // strictly later, so the result is 03:00 the next day.
        var candidate = new DateTime(afterUtc.Year, afterUtc.Month, afterUtc.Day,
                                     time.Hours, time.Minutes, time.Seconds, DateTimeKind.Utc);
        return candidate > afterUtc ? candidate : candidate.AddDays(1);
    }

    /// <summary>Top of the next UTC hour strictly after <paramref name="afterUtc"/>.</summary>
    private static DateTime ComputeNextHourly(DateTime afterUtc)
    {
        var candidate = new DateTime(afterUtc.Year, afterUtc.Month, afterUtc.Day,
                                     afterUtc.Hour, 0, 0, DateTimeKind.Utc);
        return candidate > afterUtc ? candidate : candidate.AddHours(1);
    }

    /// <summary>
    /// Next multiple of <paramref name="intervalHours"/> (anchored at UTC
    /// midnight) strictly after <paramref name="afterUtc"/>. e.g. intervalHours=4
    /// anchors to 00/04/08/12/16/20 UTC. intervalHours <= 1 degenerates to hourly.
    /// </summary>
    private static DateTime ComputeNextEveryNHours(DateTime afterUtc, int intervalHours)
    {
        // Zero or negative intervals are clamped to 1, which avoids a division by zero below and
        // behaves as hourly.
        if (intervalHours < 1) intervalHours = 1;
        var dayStartUtc = afterUtc.Date; // midnight UTC of afterUtc's day
        double hoursSinceMidnight = (afterUtc - dayStartUtc).TotalHours;
        // With intervalHours=4 and afterUtc at 09:30, hoursSinceMidnight is 9.5, floor(9.5/4)=2,
        // so the next boundary is (2+1)*4 = 12:00. At 20:00 or later the boundary is 24, which
        // AddHours carries into the next day's midnight.
        double nextBoundary = (Math.Floor(hoursSinceMidnight / intervalHours) + 1) * intervalHours;
        return dayStartUtc.AddHours(nextBoundary);
    }

    private static DateTime ComputeNextWeekly(DateTime afterUtc, string dayOfWeek, TimeSpan time)
    {
        // An unparseable or empty day name falls back to Monday.
        if (!Enum.TryParse<DayOfWeek>(dayOfWeek, ignoreCase: true, out var dow))
            dow = DayOfWeek.Monday;
        var candidate = new DateTime(afterUtc.Year, afterUtc.Month, afterUtc.Day,
                                     time.Hours, time.Minutes, time.Seconds, DateTimeKind.Utc);
        // Adding 7 before the modulo keeps the result in 0..6 when the target day is earlier in
        // the week, e.g. Monday(1) from Wednesday(3) gives (1-3+7)%7 = 5 days ahead.
        int daysAhead = ((int)dow - (int)candidate.DayOfWeek + 7) % 7;
        candidate = candidate.AddDays(daysAhead);
        // Same-day candidates at or before afterUtc move a full week ahead, so a weekly run never
        // repeats within the same week.
        return candidate > afterUtc ? candidate : candidate.AddDays(7);
    }

    private static TimeSpan ParseStartTime(string s)
    {
        // The seconds form is tried first; the "hh:mm" form would not accept "03:00:00".
        if (TimeSpan.TryParseExact(s, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out var ts)) return ts;
        if (TimeSpan.TryParseExact(s, "hh\\:mm", CultureInfo.InvariantCulture, out ts)) return ts;
        // Any missing or malformed start time becomes 03:00 UTC.
        return TimeSpan.FromHours(3); // safe default
    }

    /// <summary>
    /// Syncs the registry's pipeline list with the scheduler's live state: remove
    /// deleted pipelines (unless running or queued), add new ones. If the registry
    /// can't be read, the current state is kept and the failure is logged.
    /// </summary>
    private void RefreshPipelines(DateTime now)
    {
        List<PipelineEntry> entries;
        try
        {
            entries = _registry.LoadAll();
        }
        catch (Exception ex)
        {
            // A locked, half-written or malformed pipelines.json keeps the
            // last-known schedule; the failure is logged at most every 15 minutes.
            // On the first failure the field is null and the log is written; afterwards it repeats
            // only once 15 minutes have passed since the last write.
            if (!_lastLoadFailureLoggedUtc.HasValue || (now - _lastLoadFailureLoggedUtc.Value) >= TimeSpan.FromMinutes(15))
            {
                _lastLoadFailureLoggedUtc = now;
                LogLoadFailure(ex);
            }
            // Returning keeps _states as it was, so already-known pipelines keep their schedules
            // while the registry cannot be read.
            return;
        }

        lock (_lock)
        {
            var liveIds = entries.Select(e => e.Id).ToHashSet();
            foreach (var id in _states.Keys.ToList())
            {
                var st = _states[id];
                // A running or queued pipeline is kept even after deletion so its worker can still
                // find its state; it is removed on a later refresh once it is idle.
                if (!liveIds.Contains(id) && !st.IsRunning && !st.Queued)
                    _states.Remove(id);
            }

            foreach (var entry in entries)
            {
                // Existing states are never rebuilt here, so settings changes to a known pipeline
                // reach the schedule only through the Store.Load() when its next run is computed.
                if (_states.ContainsKey(entry.Id)) continue;

                var store = new ConfigStore(_configPath, entry.Id);
                _states[entry.Id] = new PipelineSchedulerState
                {
                    Store = store,
                    Runner = new PipelineRunner(store),
                    NextScheduledRunUtc = ComputeNextRun(entry.Config.Settings, now),
                };
            }
        }
    }

    /// <summary>Throttles LogLoadFailure when pipelines.json can't be read.</summary>
    private DateTime? _lastLoadFailureLoggedUtc;

    /// <summary>
    /// Coordinator loop — never returns until <paramref name="ct"/> is cancelled.
    /// Each due pipeline starts on its own worker; up to
    /// max_concurrent_pipelines run at once.
    /// </summary>
    public async Task RunLoopAsync(CancellationToken ct)
    {
        var running = new HashSet<Task>();
        while (!ct.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            RefreshPipelines(now);

            // Finished tasks are pruned each pass so the set does not grow for the life of the
            // loop.
            lock (running) running.RemoveWhere(t => t.IsCompleted);

            // The cap is re-read each pass, so a changed max_concurrent_pipelines applies without
            // a restart.
            int cap = _registry.MaxConcurrentPipelines;
            int slots;
            List<(int PipelineId, SyncTrigger Trigger)> launch;
            lock (_lock)
            {
                foreach (var st in _states.Values)
                {
                    if (!st.Queued && st.ManualTrigger.HasValue)
                    {
                        st.Queued = true;
                    }
                    // A pipeline already queued keeps its old next-run time; it is advanced only
                    // when the due run is actually queued, so a late pass queues one run, not one
                    // per missed slot.
                    if (!st.Queued && st.NextScheduledRunUtc is { } next && next <= now)
                    {
                        st.Queued = true;
                        // The next run is computed from the pipeline's current stored settings, so
                        // schedule edits take effect from this point.
                        st.NextScheduledRunUtc = ComputeNextRun(st.Store.Load().Settings, now);
                    }
                }
                var runningCount = _states.Values.Count(s => s.IsRunning);
                // max_concurrent_pipelines bounds the runs in flight; manual
                // triggers are picked first.
                slots = cap <= 0 ? int.MaxValue : Math.Max(0, cap - runningCount);
                launch = _states.Where(kv => kv.Value.Queued && !kv.Value.IsRunning)
                                .OrderByDescending(kv => kv.Value.ManualTrigger.HasValue)
                                .Take(slots)
                                .Select(kv => (PipelineId: kv.Key,
                                               Trigger: kv.Value.ManualTrigger.HasValue ? SyncTrigger.Manual : SyncTrigger.Scheduled))
                                .ToList();
                // Marking IsRunning inside the same lock stops the next pass from launching this
                // pipeline again before its worker has started.
                foreach (var (id, _) in launch) _states[id].IsRunning = true;
            }

            foreach (var (pipelineId, trigger) in launch)
            {
                var task = Task.Run(async () =>
                {
                    try
                    {
                        PipelineSchedulerState state;
                        lock (_lock) { state = _states[pipelineId]; }

                        // Linking to ct means stopping the loop also cancels every in-flight run,
                        // while Cancel affects only this pipeline.
                        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        lock (_lock)
                        {
                            state.RunCts = cts;
                            state.IsRunning = true;
                            state.Queued = false;
                            state.ManualTrigger = null;
                            state.LastRunStartedUtc = DateTime.UtcNow;
                        }
                        PipelineRunResult result;
                        try
                        {
                            result = await state.Runner.RunAsync(cts.Token, trigger);
                        }
                        finally
                        {
                            // Disposal and the RunCts clear happen before the result is stored, so
                            // Cancel after this point returns false.
                            cts.Dispose();
                            lock (_lock)
                            {
                                state.RunCts = null;
                                state.IsRunning = false;
                            }
                        }
                        lock (_lock) { state.LastResult = result; }
                    }
                    catch (Exception ex)
                    {
                        // Never let a worker fault unobserved, and keep this
                        // pipeline runnable — but log it.
                        try
                        {
                            // Find may return null when the pipeline has since been removed from
                            // the registry; the message then shows "<unknown>".
                            var entry = _registry.Find(pipelineId);
                            var logDir = RunLogger.DefaultLogDirectory();
                            Directory.CreateDirectory(logDir);
                            File.AppendAllText(
                                Path.Combine(logDir, "scheduler-warnings.log"),
                                $"{DateTime.UtcNow:O} ERROR Unhandled exception running pipeline {pipelineId}" +
                                $" (data folder: {entry?.DataFolder ?? "<unknown>"})" +
                                $" ({ex.GetType().Name}: {ex.Message})" +
                                $"{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}");
                        }
                        catch
                        {
                            // best-effort
                        }
                    }
                    finally
                    {
                        lock (_lock)
                        {
                            // The state may have been removed in the meantime, hence TryGetValue;
                            // clearing Queued also drops a run queued while this one was running.
                            if (_states.TryGetValue(pipelineId, out var finalState))
                            {
                                finalState.IsRunning = false;
                                finalState.Queued = false;
                            }
                        }
                    }
                }, CancellationToken.None);
                lock (running) running.Add(task);
            }
            // Wakes after at most 2 seconds, or sooner on TriggerNow. Cancelling ct ends the wait
            // and then the loop, so the WhenAll below still awaits the runs in flight.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { }
        }
        await Task.WhenAll(running); // let in-flight pipelines finish their current table
    }

    private sealed class PipelineSchedulerState
    {
        public required ConfigStore Store { get; init; }
        public required PipelineRunner Runner { get; init; }
        public DateTime? NextScheduledRunUtc;
        public DateTime? ManualTrigger;
        public bool Queued;
        public bool IsRunning;
        public CancellationTokenSource? RunCts;
        public PipelineRunResult? LastResult;
        public DateTime? LastRunStartedUtc;
    }
}
