using System.IO;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalriDor.Core.Logging;
using RalriDor.Core.Models;

namespace RalriDor.Core.Configuration;

/// <summary>
/// Multi-pipeline config admin. Stores every pipeline in the shared config file at
/// <see cref="ConfigPath"/> (a legacy single-pipeline file is migrated into the
/// default pipeline) so callers can address pipelines by id. File I/O and
/// migration/setup are serialized through a process-wide lock plus a cross-process
/// mutex, so only one thread/process at a time touches the file.
/// </summary>
public sealed class PipelineRegistry
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static readonly object FileLock = new();
    private const string MutexName = @"Global\RalriDor.ConfigWrite";

    public string ConfigPath { get; }

    /// <summary>
    /// The top-level max_concurrent_pipelines of config.json as of the last successful load
    /// (0 = no cap); the registry's own saves write it back.
    /// </summary>
    public int MaxConcurrentPipelines { get; private set; }

    public PipelineRegistry(string? configPath = null)
    {
        ConfigPath = configPath ?? ConfigStore.DefaultConfigPath();
    }

    // ----- public surface (in-process lock + cross-process mutex) ---------

    public List<PipelineEntry> LoadAll() => WithLock(LoadAllInternal);

    /// <summary>The pipeline with that id, or null.</summary>
    public PipelineEntry? Find(int id) => LoadAll().FirstOrDefault(e => e.Id == id);

    public void UpdatePipelineConfig(int id, Func<AppConfig, AppConfig> mutate)
    {
        WithLock(() =>
        {
            var entries = LoadAllInternal();
            var entry = entries.FirstOrDefault(e => e.Id == id)
                        ?? throw new InvalidOperationException($"Pipeline {id} not found.");
            entry.Config = mutate(entry.Config);
            SaveAllInternal(entries);
            return 0;
        });
    }

    public PipelineEntry AddPipeline(string name) => WithLock(() =>
    {
        var entries = LoadAllInternal();
        var nextId = entries.Count == 0 ? 1 : entries.Max(e => e.Id) + 1;
        var entry = new PipelineEntry { Id = nextId, Name = name, Config = new AppConfig() };
        entries.Add(entry);
        SaveAllInternal(entries);
        return entry;
    });

    public void DeletePipeline(int id)
    {
        WithLock(() =>
        {
            var entries = LoadAllInternal();
            if (entries.Count <= 1)
            {
                throw new InvalidOperationException("Cannot delete the only remaining pipeline.");
            }

            var entry = entries.FirstOrDefault(e => e.Id == id)
                        ?? throw new InvalidOperationException($"Pipeline {id} not found.");
            entries.Remove(entry);
            SaveAllInternal(entries);
            return 0;
        });
    }

    public void RenamePipeline(int id, string newName)
    {
        WithLock(() =>
        {
            var entries = LoadAllInternal();
            var entry = entries.FirstOrDefault(e => e.Id == id)
                        ?? throw new InvalidOperationException($"Pipeline {id} not found.");
            var oldName = entry.Name;
            entry.Name = newName;
            SaveAllInternal(entries);

            // Best-effort: move the per-pipeline log directory to the new name so history
            // stays attached to the renamed pipeline. A failure here doesn't undo the
            // config rename.
            MoveLogDirectoryBestEffort(id, oldName, newName);
            return 0;
        });
    }

    private static void MoveLogDirectoryBestEffort(int id, string oldName, string newName)
    {
        if (string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        try
        {
            var oldDir = RunLogger.PipelineLogDirectory(id, oldName);
            var newDir = RunLogger.PipelineLogDirectory(id, newName);
            if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
            {
                Directory.Move(oldDir, newDir);
            }
        }
        catch
        {
            // log files may be locked (active run); silently skip and leave the old dir
        }
    }

    /// <summary>Inner-config JSON for a pipeline as stored, or {} when the pipeline is absent.</summary>
    public string LoadRawPipelineConfigJson(int id) => WithLock(() =>
    {
        var entry = LoadAllInternal().FirstOrDefault(e => e.Id == id);
        return entry != null
            ? JsonSerializer.Serialize(entry.Config, JsonOptions)
            : "{}";
    });

    // ----- internal helpers (NOT locked — called from within WithLock) ------

    private List<PipelineEntry> LoadAllInternal()
    {
        if (!File.Exists(ConfigPath))
        {
            var fresh = new List<PipelineEntry> { NewDefaultPipeline() };
            SaveAllInternal(fresh);
            return fresh;
        }

        var raw = File.ReadAllText(ConfigPath);
        if (string.IsNullOrWhiteSpace(raw))
        {
            var fresh = new List<PipelineEntry> { NewDefaultPipeline() };
            SaveAllInternal(fresh);
            return fresh;
        }

        // Parse the file ourselves so malformed JSON never silently falls back to an
        // empty configuration that would then overwrite the user's real config. Any
        // unreadable content throws with a pointer to the file so the user can restore
        // from backup or fix it by hand.
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(raw);
        }
        catch (JsonException ex)
        {
            throw BackUpAndThrowCorrupt(raw, ex);
        }

        // New multi-pipeline shape.
        if (root is JsonObject obj && obj.ContainsKey("pipelines"))
        {
            PipelinesFile file;
            try
            {
                file = JsonSerializer.Deserialize<PipelinesFile>(raw, JsonOptions) ?? new PipelinesFile();
            }
            catch (JsonException ex)
            {
                throw BackUpAndThrowCorrupt(raw, ex);
            }
            file.Pipelines ??= new List<PipelineEntry>();
            MaxConcurrentPipelines = file.MaxConcurrentPipelines;
            if (file.Pipelines.Count == 0)
            {
                file.Pipelines.Add(NewDefaultPipeline());
            }
            foreach (var p in file.Pipelines)
            {
                MigrateLegacyPkNames(p.Config);
            }
            return file.Pipelines;
        }

        // Legacy single-pipeline shape (just AppConfig at the root). Anything whose root
        // isn't a JSON object, or that fails to deserialize, is treated as corrupt.
        if (root is not JsonObject)
        {
            throw BackUpAndThrowCorrupt(raw, new JsonException("config.json's root is not a JSON object."));
        }

        AppConfig legacy;
        try
        {
            legacy = JsonSerializer.Deserialize<AppConfig>(raw, JsonOptions) ?? new AppConfig();
        }
        catch (JsonException ex)
        {
            throw BackUpAndThrowCorrupt(raw, ex);
        }
        MigrateLegacyPkNames(legacy);

        // Back up the original file once before overwriting it with the new shape.
        try
        {
            var backup = ConfigPath + ".pre-multipipeline-backup";
            if (!File.Exists(backup))
            {
                File.Copy(ConfigPath, backup);
            }
        }
        catch
        {
            // best-effort
        }

        var migrated = new List<PipelineEntry>
        {
            new() { Id = 1, Name = "Default pipeline", Config = legacy },
        };
        SaveAllInternal(migrated);
        return migrated;
    }

    /// <summary>
    /// Saves a copy of the unreadable content to a <c>.corrupt-&lt;stamp&gt;</c> sibling so
    /// the user can recover their config, then returns a clear exception for the caller
    /// to throw.
    /// </summary>
    private InvalidDataException BackUpAndThrowCorrupt(string rawContent, Exception inner)
    {
        string? backupNote;
        try
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var backupPath = $"{ConfigPath}.corrupt-{stamp}";
            File.WriteAllText(backupPath, rawContent);
            backupNote = $"The unreadable content was saved to \"{backupPath}\" for recovery.";
        }
        catch (Exception e)
        {
            backupNote = $"A backup copy could not be written ({e.GetType().Name}: {e.Message}).";
        }

        return new InvalidDataException(
            $"\"{ConfigPath}\" could not be read as valid pipeline configuration " +
            $"({inner.GetType().Name}: {inner.Message}). It has been left untouched — nothing was " +
            $"overwritten. {backupNote} Restore the file from a known-good backup or fix it by hand, " +
            "then try again.", inner);
    }

    private void SaveAllInternal(List<PipelineEntry> entries)
    {
        // Round-trip a deep copy per-entry so the caller-held list (and its AppConfig
        // instances) are never mutated in place. Without this, save-time encryption
        // would replace the caller's in-memory plaintext credentials with their
        // encrypted form.
        var deepCopy = entries
            .Select(e => new PipelineEntry
            {
                Id = e.Id,
                Name = e.Name,
                Config = JsonSerializer.Deserialize<AppConfig>(
                    JsonSerializer.Serialize(e.Config, JsonOptions),
                    JsonOptions) ?? new AppConfig(),
            })
            .ToList();

        foreach (var entry in deepCopy)
        {
            ConfigStore.EncryptPasswords(entry.Config);
        }

        var dir = Path.GetDirectoryName(ConfigPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var file = new PipelinesFile { MaxConcurrentPipelines = MaxConcurrentPipelines, Pipelines = deepCopy };
        var json = JsonSerializer.Serialize(file, JsonOptions);
        var tmp = ConfigPath + ".tmp";
        File.WriteAllText(tmp, json);
        // File.Move(overwrite: true) maps to MoveFileEx on Windows and rename(2) on Unix —
        // both are atomic on the same volume, which is the only place we put the tmp file.
        File.Move(tmp, ConfigPath, overwrite: true);
    }

    private static PipelineEntry NewDefaultPipeline() => new()
    {
        Id = 1,
        Name = "Default pipeline",
        Config = new AppConfig(),
    };

    private static void MigrateLegacyPkNames(AppConfig config)
    {
        foreach (var m in config.TableMappings)
        {
            if (m.SourcePkNames.Count == 0 && !string.IsNullOrWhiteSpace(m.LegacySourcePkName))
            {
                m.SourcePkNames = new List<string> { m.LegacySourcePkName! };
            }
        }
    }

    /// <summary>
    /// Serializes writers within THIS process (FileLock) and across PROCESSES too
    /// (a named mutex the service and the UI share). Only one process atomically
    /// loads + rewrites the config file at a time, so an edit can't replace the whole
    /// file from an older snapshot. Use this for every read-modify-write; the brief
    /// cross-process hold is exactly that one read/modify/write.
    /// </summary>
    private T WithLock<T>(Func<T> action)
    {
        using (TryAcquireCrossProcessLock())
        {
            lock (FileLock)
            {
                return action();
            }
        }
    }

    private static IDisposable TryAcquireCrossProcessLock()
    {
        Mutex mutex;
        try
        {
            mutex = OperatingSystem.IsWindows() ? CreateWindowsMutex() : new Mutex(false, MutexName);
        }
        catch (Exception ex)
        {
            // Cross-process safety is an upgrade, not a requirement: on an unusual/locked-down
            // desktop or in a test environment the named mutex may not be creatable. FAIL OPEN
            // — noisy in the logs, but never stop a user editing their pipelines over it.
            LogFailOpenWarning(
                $"Could not create/open the config file lock ({ex.GetType().Name}: {ex.Message}); " +
                "proceeding without cross-process protection for this read/write.");
            return NoOpDisposable.Instance;
        }

        bool acquired;
        try
        {
            acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
        }
        catch (AbandonedMutexException)
        {
            // A process died holding the lock; the wait still made this thread its owner.
            acquired = true;
        }
        catch (Exception ex)
        {
            mutex.Dispose();
            LogFailOpenWarning(
                $"Could not wait on the config file lock ({ex.GetType().Name}: {ex.Message}); " +
                "proceeding without cross-process protection for this read/write.");
            return NoOpDisposable.Instance;
        }

        if (!acquired)
        {
            mutex.Dispose();
            throw new TimeoutException(
                "Timed out waiting for the config file lock — another process appears to be writing to config.json.");
        }
        return new MutexReleaser(mutex);
    }

    /// <summary>
    /// Writes a warning to the default log directory. Kept extremely defensive and
    /// is itself swallowed on any exception — logging must never be the thing that breaks
    /// the code path that's being warned about.
    /// </summary>
    private static void LogFailOpenWarning(string message)
    {
        try
        {
            var dir = RunLogger.DefaultLogDirectory();
            Directory.CreateDirectory(dir);
            var logFile = Path.Combine(dir, "config-lock-warnings.log");
            File.AppendAllText(logFile, $"{DateTime.UtcNow:O} WARNING {message}{Environment.NewLine}");
        }
        catch
        {
            // ignore — see method doc
        }
    }

    // Only called behind an OperatingSystem.IsWindows() check.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Mutex CreateWindowsMutex()
    {
        // Created with an explicit security descriptor granting Everyone full access, so
        // processes running under different accounts (the service and the UI) can all
        // open the same mutex.
        var security = new MutexSecurity();
        security.AddAccessRule(new MutexAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.WorldSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));
        return MutexAcl.Create(false, MutexName, out _, security);
    }

    private sealed class MutexReleaser : IDisposable
    {
        private readonly Mutex _mutex;
        public MutexReleaser(Mutex mutex) => _mutex = mutex;
        public void Dispose()
        {
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
        }
    }

    private sealed class NoOpDisposable : IDisposable
    {
        public static readonly NoOpDisposable Instance = new();
        public void Dispose() { }
    }
}
