using System.Text.Json;
using RalriDor.Core.Models;

namespace RalriDor.Core.Configuration;

/// <summary>
/// Back-compat single-pipeline facade around <see cref="PipelineRegistry"/>. The
/// service/UI used to hold one configuration; they now address a specific
/// <see cref="PipelineId"/> in the shared registry. All file I/O goes through the
/// registry so every code path writes to the same file — and runs under its
/// cross-process mutex — and the legacy flat-format → registry migration applies no
/// matter which entry point is used first.
///
/// Concurrency: the registry serializes writes across processes (held only for the
/// duration of a read/modify/write, then released), so one long-running pipeline holds
/// no lock while it syncs — other pipelines, and the Pipelines page, stay
/// responsive. Last writer wins on overlapping edits, since each pipeline owns its own
/// entry and writes are atomic.
/// </summary>
public sealed class ConfigStore
{
    private readonly PipelineRegistry _registry;

    public string ConfigPath { get; }

    /// <summary>
    /// Id of the pipeline this store reads/writes. Defaults to 1 (the migrated /
    /// only pipeline).
    /// </summary>
    public int PipelineId { get; }

    public ConfigStore(string? configPath = null, int pipelineId = 1)
    {
        // A null path falls back to the RALRIDOR_CONFIG variable, then to config.json in the data
        // directory.
        ConfigPath = configPath ?? DefaultConfigPath();
        PipelineId = pipelineId;
        _registry = new PipelineRegistry(ConfigPath);
    }

    public static string DefaultConfigPath()
    {
        var envOverride = Environment.GetEnvironmentVariable("RALRIDOR_CONFIG");
        // An empty variable counts as unset and falls through to the default.
        if (!string.IsNullOrEmpty(envOverride))
        {
            return envOverride;
        }
        return Path.Combine(DefaultDataDirectory(), "config.json");
    }

    public static string DefaultDataDirectory()
    {
        var envOverride = Environment.GetEnvironmentVariable("RALRIDOR_DATA");
        if (!string.IsNullOrEmpty(envOverride))
        {
            return envOverride;
        }

        // On Windows the directory is machine-wide, so every account shares one config; elsewhere
        // it is per-user.
        if (OperatingSystem.IsWindows())
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "RalriDor");
        }

        // Linux and macOS: a hidden directory under the current user's profile.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".ralridor");
    }

    public AppConfig Load()
    {
        // A missing id throws here, whereas GetPipelineName falls back to "pipeline".
        var entry = _registry.LoadAll().FirstOrDefault(e => e.Id == PipelineId)
                    ?? throw new InvalidOperationException($"Pipeline {PipelineId} not found.");
        return entry.Config;
    }

    public void Save(AppConfig config)
    {
        // The updater ignores the current entry, so the whole stored config for this pipeline is
        // replaced.
        _registry.UpdatePipelineConfig(PipelineId, _ => config);
    }

    public string LoadRawJson() => _registry.LoadRawPipelineConfigJson(PipelineId);

    public string GetPipelineName()
    {
        var entry = _registry.LoadAll().FirstOrDefault(e => e.Id == PipelineId);
        return entry?.Name ?? "pipeline";
    }

    /// <summary>
    /// Reads the config and decrypts any encrypted password fields in memory.
    /// </summary>
    public AppConfig LoadDecrypted()
    {
        // Decryption happens in place on a freshly loaded object and leaves the file untouched.
        var config = Load();
        DecryptPasswords(config);
        return config;
    }

    public static void EncryptPasswords(AppConfig config)
    {
        // Encrypt leaves already-prefixed and empty values unchanged, so running this twice never
        // double-encrypts.
        config.Source.Password = Crypto.Encrypt(config.Source.Password);
        config.Source.ConnectionString = Crypto.Encrypt(config.Source.ConnectionString);
        config.Target.Password = Crypto.Encrypt(config.Target.Password);
        // The Daldara API key (a credential) is encrypted at rest the same way.
        config.Target.Key = Crypto.Encrypt(config.Target.Key);
    }

    public static void DecryptPasswords(AppConfig config)
    {
        // Values without the prefix pass through, so plaintext configs still load.
        config.Source.Password = Crypto.Decrypt(config.Source.Password);
        config.Source.ConnectionString = Crypto.Decrypt(config.Source.ConnectionString);
        config.Target.Password = Crypto.Decrypt(config.Target.Password);
        config.Target.Key = Crypto.Decrypt(config.Target.Key);
    }
}
