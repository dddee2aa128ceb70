/*
 * Turns one IPC request into one response. HandleAsync switches on the command string and resolves
 * the target pipeline from the registry. It then works on that pipeline: it reads or writes its
 * config through a ConfigStore, asks the optional scheduler to trigger, cancel or report runs,
 * reads the newest log file, or builds a source or target to test or to list tables. Any exception
 * inside a command becomes an Ok=false response, so callers get a response instead of a throw.
 * Partial config updates serialize the current config to a JSON tree, overwrite dotted paths in
 * it, and deserialize the result back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalriDor.Core.Configuration;
using RalriDor.Core.Logging;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;
using RalriDor.Core.Scheduling;

namespace RalriDor.Core.Ipc;

public sealed class IpcDispatcher
{
    /// <summary>
    /// LoadAll is called on every request rather than cached here, so each command sees the
    /// registry as it is at that moment.
    /// </summary>
    private readonly PipelineRegistry _registry;
    /// <summary>
    /// Null when this process hosts no scheduler: sync-now then runs the pipeline inline, stop-sync
    /// fails, and the status fields come back false or null.
    /// </summary>
    private readonly SyncScheduler? _scheduler;

    public IpcDispatcher(PipelineRegistry registry, SyncScheduler? scheduler)
    {
        _registry = registry;
        _scheduler = scheduler;
    }

    /// <summary>Resolves the pipeline an IPC request targets. `request.Pipeline` may be
    /// a numeric id or a name; null/empty means the first (default) pipeline.</summary>
    private (int Id, ConfigStore Store) ResolvePipeline(IpcRequest request)
    {
        var all = _registry.LoadAll();
        if (all.Count == 0)
            throw new InvalidOperationException("No pipelines configured.");

        var selector = request.Pipeline;
        PipelineEntry? entry;
        // A selector that parses as an integer is matched by id only, so "2" never selects a
        // pipeline named "2". Names compare ordinal case-insensitively, so "Orders" matches
        // "orders".
        if (string.IsNullOrWhiteSpace(selector))
            entry = all[0];
        else if (int.TryParse(selector, out var id))
            entry = all.FirstOrDefault(e => e.Id == id);
        else
            entry = all.FirstOrDefault(e => string.Equals(e.Name, selector, StringComparison.OrdinalIgnoreCase));

        if (entry is null)
            throw new InvalidOperationException($"Pipeline '{selector}' not found.");

        // The ConfigStore is built fresh per request from the registry's config path and the
        // resolved id.
        return (entry.Id, new ConfigStore(_registry.ConfigPath, entry.Id));
    }

    public async Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken ct)
    {
        try
        {
            // Command names match case-sensitively: "Get-Config" falls through to the default
            // branch.
            switch (request.Command)
            {
                case "get-config":
                {
                    var (_, store) = ResolvePipeline(request);
                    return new IpcResponse { Ok = true, Payload = store.LoadRawJson() };
                }
                case "set-config":
                {
                    // The payload is checked before the pipeline is resolved, so a missing payload
                    // is reported even when the selector names no pipeline.
                    if (string.IsNullOrEmpty(request.Payload)) return new IpcResponse { Ok = false, Error = "Missing payload" };
                    var (_, store) = ResolvePipeline(request);
                    var cfg = JsonSerializer.Deserialize<AppConfig>(request.Payload, JsonOpts)
                              ?? throw new InvalidOperationException("Invalid config JSON");
                    store.Save(cfg);
                    // Returns the stored form re-read through LoadRawJson after the save, not the
                    // request body.
                    return new IpcResponse { Ok = true, Payload = store.LoadRawJson() };
                }
                case "patch-config":
                {
                    // The patch is applied to the config from store.Load and saved whole, so keys
                    // not named in the patch keep their current values.
                    if (string.IsNullOrEmpty(request.Payload)) return new IpcResponse { Ok = false, Error = "Missing payload" };
                    var (_, store) = ResolvePipeline(request);
                    var current = store.Load();
                    var patched = ApplyPatch(current, request.Payload);
                    store.Save(patched);
                    return new IpcResponse { Ok = true, Payload = store.LoadRawJson() };
                }
                case "sync-now":
                {
                    var (id, store) = ResolvePipeline(request);
                    // Queue on the service's scheduler; falls back to inline execution only
                    // when there's no scheduler in this process.
                    if (_scheduler is not null)
                        return _scheduler.TriggerNow(id)
                            ? new IpcResponse { Ok = true, Payload = "Triggered" }
                            : new IpcResponse { Ok = false, Error = "A sync is already running" };

                    // Inline fallback awaits the entire run; Ok and Error come from the run
                    // result, and the full result is serialized as the payload.
                    var runner = new PipelineRunner(store);
                    var result = await runner.RunAsync(ct, SyncTrigger.Manual);
                    return new IpcResponse { Ok = result.Success, Payload = JsonSerializer.Serialize(result), Error = result.ErrorMessage };
                }
                case "stop-sync":
                {
                    // The pipeline is resolved before the scheduler check, so an unknown selector
                    // reports "not found" even when there is no scheduler.
                    var (id, _) = ResolvePipeline(request);
                    if (_scheduler is null)
                        return new IpcResponse { Ok = false, Error = "No scheduler in this process to stop" };
                    return _scheduler.Cancel(id)
                        ? new IpcResponse { Ok = true, Payload = "Stopping" }
                        : new IpcResponse { Ok = false, Error = "No sync is running" };
                }
                case "status":
                {
                    var (id, _) = ResolvePipeline(request);
                    // `== true` turns the nullable result into false when there is no scheduler;
                    // the other three fields serialize as null in that case.
                    var payload = new
                    {
                        running = _scheduler?.IsRunning(id) == true,
                        lastRunUtc = _scheduler?.LastRunStartedUtc(id),
                        lastResult = _scheduler?.LastResult(id),
                        nextRunUtc = _scheduler?.NextRunScheduledUtc(id),
                    };
                    return new IpcResponse { Ok = true, Payload = JsonSerializer.Serialize(payload, JsonOpts) };
                }
                case "get-logs":
                {
                    var (id, store) = ResolvePipeline(request);
                    var file = await ReadNewestLogAsync(RunLogger.PipelineLogDirectory(id, store.GetPipelineName()), ct);
                    // Pre-upgrade logs were written flat in the service root before the
                    // per-pipeline folder layout; pipeline 1 falls back to them.
                    if (file is null && id == 1)
                        file = await ReadNewestLogAsync(RunLogger.DefaultLogDirectory(), ct);
                    // Ok=true with an empty payload means no log file was found in either folder.
                    return new IpcResponse { Ok = true, Payload = file ?? "" };
                }
                case "test-source":
                {
                    var (_, store) = ResolvePipeline(request);
                    var cfg = store.LoadDecrypted();
                    var src = PipelineRunner.BuildSource(cfg.Source);
                    try
                    {
                        await src.TestConnectionAsync(ct);
                        return new IpcResponse { Ok = true, Payload = "ok" };
                    }
                    catch (Exception ex)
                    {
                        // Failures are caught here rather than by the outer handler, so the error
                        // carries the exception type name, e.g. "TimeoutException: ...".
                        return new IpcResponse { Ok = false, Error = $"{ex.GetType().Name}: {ex.Message}" };
                    }
                }
                case "test-target":
                {
                    var (_, store) = ResolvePipeline(request);
                    var cfg = store.LoadDecrypted();
                    var tgt = PipelineRunner.BuildTarget(cfg.Target);
                    try
                    {
                        await tgt.TestConnectionAsync(ct);
                        return new IpcResponse { Ok = true, Payload = "ok" };
                    }
                    catch (Exception ex)
                    {
                        // Same reporting as test-source, for the target side.
                        return new IpcResponse { Ok = false, Error = $"{ex.GetType().Name}: {ex.Message}" };
                    }
                }
                case "list-source-tables":
                {
                    var (_, store) = ResolvePipeline(request);
                    var cfg = store.LoadDecrypted();
                    var db = PipelineRunner.BuildSource(cfg.Source);
                    var (pkTables, withoutPk) = await db.ListTablesAndViewsAsync(cfg.Source.DbName, cfg.Source.SchemaName, cfg.Source.IncludeViews, ct);
                    // Without IncludeViews only the first list is returned. With it, the second
                    // list is appended after the first: [A, B] and [V] give [A, B, V].
                    IReadOnlyList<string> all = cfg.Source.IncludeViews ? pkTables.Concat(withoutPk).ToList() : pkTables;
                    return new IpcResponse { Ok = true, Payload = JsonSerializer.Serialize(all) };
                }
                case "list-pipelines":
                {
                    // Select is lazy, so the scheduler is queried for each entry while the result
                    // is being serialized.
                    var all = _registry.LoadAll().Select(e => new
                    {
                        id = e.Id,
                        name = e.Name,
                        running = _scheduler?.IsRunning(e.Id) == true,
                        queued = _scheduler?.GetStatus(e.Id) == PipelineRunStatus.Queued,
                        lastRunUtc = _scheduler?.LastRunStartedUtc(e.Id),
                        lastResult = _scheduler?.LastResult(e.Id),
                        nextRunUtc = _scheduler?.NextRunScheduledUtc(e.Id),
                    });
                    return new IpcResponse { Ok = true, Payload = JsonSerializer.Serialize(all, JsonOpts) };
                }
                default:
                    return new IpcResponse { Ok = false, Error = "Unknown command: " + request.Command };
            }
        }
        catch (Exception ex)
        {
            // Anything thrown in a branch, including cancellation through ct or a patch whose root
            // isn't an object, ends here with only the exception message.
            return new IpcResponse { Ok = false, Error = ex.Message };
        }
    }

    private static async Task<string?> ReadNewestLogAsync(string dir, CancellationToken ct)
    {
        if (!Directory.Exists(dir)) return null;
        var d = new DirectoryInfo(dir);
        // FileShare.ReadWrite — the service holds the newest log file open.
        var files = d.GetFiles("sync-*.log").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        var newest = files.FirstOrDefault();
        if (newest is null) return null;
        using var fs = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        // The whole file is read into one string, which becomes the response payload.
        return await sr.ReadToEndAsync(ct);
    }

    /// <summary>
    /// Case-insensitive matching lets set-config and patched JSON bind keys in any letter case;
    /// output is compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };

    private static AppConfig ApplyPatch(AppConfig current, string patchJson)
    {
        // The patch must be a JSON object whose property names are dotted paths, e.g.
        // {"settings.batch_size": 500}. A root that isn't an object throws, and HandleAsync
        // reports it.
        using var doc = JsonDocument.Parse(patchJson);
        // The current config is serialized with its JsonPropertyName keys, so patch paths use
        // names like source.db_name, not C# property names.
        var node = JsonSerializer.SerializeToNode(current)!.AsObject();
        foreach (var property in doc.RootElement.EnumerateObject())
            SetByPath(node, property.Name, property.Value);
        // Round-tripping through JSON checks the patched tree against AppConfig: a value of the
        // wrong type, such as a string for batch_size, throws here.
        return JsonSerializer.Deserialize<AppConfig>(node.ToJsonString(), JsonOpts)!;
    }

    private static void SetByPath(JsonObject root, string path, JsonElement value)
    {
        // For "settings.batch_size" the loop steps into "settings" and the last part is set there.
        // A path without dots sets a top-level key.
        var parts = path.Split('.');
        JsonObject current = root;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            // A missing intermediate, or one holding a non-object value, is replaced by a new
            // empty object before descending.
            if (current[parts[i]] is not JsonObject obj)
            {
                obj = new JsonObject();
                current[parts[i]] = obj;
            }
            current = obj;
        }
        // The value replaces the node wholesale: patching an array or object path swaps the whole
        // value rather than merging into it.
        current[parts[^1]] = JsonSerializer.SerializeToNode(value);
    }
}
