using RalriDor.Core.Configuration;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// One sync per pipeline at a time, across every process that runs pipelines (the service, the
/// CLI in-process, the UI). The lock is an exclusively opened file per pipeline in the data
/// folder's locks directory: the OS drops it when the holder closes it or dies, and it can be
/// released from any thread. When the lock file cannot be set up at all, the run goes on
/// without it and <see cref="Warning"/> says so.
/// </summary>
public sealed class SyncGate : IDisposable
{
    private FileStream? _lockFile;

    public bool Acquired { get; private init; }
    public string? Warning { get; private init; }

    public static SyncGate TryAcquire(int pipelineId)
    {
        string path;
        try
        {
            var dir = Path.Combine(ConfigStore.DefaultDataDirectory(), "locks");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, $"pipeline-{pipelineId}.lock");
        }
        catch (Exception ex)
        {
            return new SyncGate { Acquired = true, Warning = $"Could not set up the sync lock ({ex.GetType().Name}: {ex.Message}); running without it." };
        }

        try
        {
            return new SyncGate
            {
                Acquired = true,
                _lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None),
            };
        }
        catch (IOException)
        {
            // Another run of this pipeline holds the file.
            return new SyncGate { Acquired = false };
        }
        catch (Exception ex)
        {
            return new SyncGate { Acquired = true, Warning = $"Could not open the sync lock ({ex.GetType().Name}: {ex.Message}); running without it." };
        }
    }

    public void Dispose()
    {
        _lockFile?.Dispose();
        _lockFile = null;
    }
}
