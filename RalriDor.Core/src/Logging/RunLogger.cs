using System.Collections.Concurrent;
using System.Linq;
using RalriDor.Core.Configuration;
using RalriDor.Core.Models;

namespace RalriDor.Core.Logging;

public sealed class RunLogger : IDisposable
{
    private readonly ConcurrentQueue<LogEntry> _buffer = new();
    private readonly object _fileLock = new();
    private readonly object _drainLock = new();
    private readonly string _triggerType;
    private readonly StreamWriter _writer;

    public DateTime RunStartUtc { get; }
    public string LogDirectory { get; }
    /// <summary>
    /// A snapshot copy of what is still buffered; entries already removed by CommitDrain are not
    /// included.
    /// </summary>
    public IReadOnlyCollection<LogEntry> Entries => _buffer.ToArray();

    /// <summary>Age in days after which log files are deleted when a run starts.</summary>
    private const int RetentionDays = 30;

    public RunLogger(string? logDirectory = null, string triggerType = "")
    {
        RunStartUtc = DateTime.UtcNow;
        _triggerType = triggerType;
        LogDirectory = logDirectory ?? DefaultLogDirectory();
        Directory.CreateDirectory(LogDirectory);
        // Pruning runs before the new file is created, so the current run's log is never a
        // candidate.
        PruneOldLogs(LogDirectory, RunStartUtc);
        // File names have one-second resolution; two runs starting in the same second share a
        // file, and Append keeps both.
        var logFilePath = Path.Combine(LogDirectory, $"sync-{RunStartUtc:yyyy-MM-dd_HH-mm-ss}.log");
        // FileShare.ReadWrite lets ReadNewestLogAsync open the active log while this writer holds
        // it, and a second run in the same second append to it; AutoFlush makes each line visible
        // at once.
        _writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    /// <summary>
    /// Deletes <c>sync-*.log</c> files whose last write is older than 30 days. Best-effort:
    /// a file that is locked or otherwise can't be deleted is left alone rather than failing
    /// the run — the next run's prune picks it up.
    /// </summary>
    private static void PruneOldLogs(string directory, DateTime nowUtc)
    {
        try
        {
            var cutoff = nowUtc.AddDays(-RetentionDays);
            foreach (var file in Directory.EnumerateFiles(directory, "sync-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                        File.Delete(file);
                }
                catch { /* unreadable/locked/racing — skip, next prune retries */ }
            }
        }
        catch { /* directory enumeration failure — never block logging */ }
    }

    /// <summary>
    /// Root folder for logs: the RALRIDOR_LOGS environment variable when set,
    /// otherwise a logs folder under the data directory.
    /// </summary>
    public static string DefaultLogDirectory()
    {
        var overrideEnv = Environment.GetEnvironmentVariable("RALRIDOR_LOGS");
        if (!string.IsNullOrEmpty(overrideEnv))
            return overrideEnv;
        return Path.Combine(ConfigStore.DefaultDataDirectory(), "logs");
    }

    /// <summary>Per-pipeline log folder: logs\Pipeline {id} - {name}.</summary>
    public static string PipelineLogDirectory(int pipelineId, string pipelineName)
        => Path.Combine(DefaultLogDirectory(), $"Pipeline {pipelineId} - {SanitizeFolderName(pipelineName)}");

    private static string SanitizeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Drops invalid characters rather than replacing them; a name made only of such characters
        // becomes "pipeline".
        var cleaned = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return cleaned.Length == 0 ? "pipeline" : cleaned;
    }

    /// <summary>
    /// Serialized peek-and-commit for log streaming. PeekNew snapshots the whole buffer
    /// without mutating it, CommitDrain removes exactly the entries that were peeked.
    /// The lock prevents two concurrent pollers from interleaving. No message loss: anything
    /// logged between Peek and Commit stays in the queue for the next call.
    /// </summary>
    public IReadOnlyList<LogEntry> PeekNew(out int watermark)
    {
        lock (_drainLock)
        {
            var snapshot = _buffer.ToArray();
            // The watermark is a count from the head of the queue, valid only because only
            // CommitDrain dequeues, under the same lock.
            watermark = snapshot.Length;
            return snapshot;
        }
    }

    public void CommitDrain(int watermark)
    {
        lock (_drainLock)
        {
            // Stops early if the queue holds fewer than watermark entries, so an oversized
            // watermark is harmless.
            for (int i = 0; i < watermark && _buffer.TryDequeue(out _); i++) { }
        }
    }

    public void Log(LogSource source, LogLevel level, string action, string details = "")
    {
        var entry = new LogEntry
        {
            RunStartUtc = RunStartUtc,
            TimestampUtc = DateTime.UtcNow,
            Source = source,
            Level = level,
            Action = action,
            Details = details,
            TriggerType = _triggerType,
        };
        // The buffer grows until a poller drains it; with no poller every entry stays in memory
        // for the run.
        _buffer.Enqueue(entry);
        WriteFile(entry);
    }

    public void Info(LogSource source, string action, string details = "") => Log(source, LogLevel.Info, action, details);
    public void Warning(LogSource source, string action, string details = "") => Log(source, LogLevel.Warning, action, details);
    public void Error(LogSource source, string action, string details = "") => Log(source, LogLevel.Error, action, details);

    private void WriteFile(LogEntry entry)
    {
        if (_writer is null) return;
        // StreamWriter isn't thread-safe; the lock keeps lines from concurrent Log calls from
        // interleaving.
        lock (_fileLock)
        {
            _writer.WriteLine(entry.FormatLine());
        }
    }

    public void Dispose()
    {
        _writer?.Dispose();
    }
}
