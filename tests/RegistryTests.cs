/*
 * Exercises PipelineRegistry on a config.json in a temporary environment. It covers adding,
 * renaming and deleting pipelines, migrating a single-pipeline file, refusing an unparseable file,
 * and keeping a top-level setting across the registry's own saves. Assertions read the file back
 * with JsonNode or go through the registry's Find and LoadAll.
 */
using System.Text.Json.Nodes;
using RalriDor.Core.Configuration;
using RalriDor.Core.Logging;
using Xunit;

namespace RalriDor.Tests;

public sealed class RegistryTests : IDisposable
{
    private readonly TempEnv _env = new();

    public void Dispose() => _env.Dispose();

    [Fact]
    public void AddRenameMovesLogFolderAndDeleteRefusesTheLast()
    {
        // A holder that died with the config lock leaves it abandoned; the next holder takes it.
        var dead = new Thread(() => new Mutex(false, @"Global\RalriDor.ConfigWrite").WaitOne());
        // The thread ends without releasing the mutex, so the next wait on it finds an abandoned
        // mutex instead of blocking.
        dead.Start();
        dead.Join();
        var registry = new PipelineRegistry(_env.ConfigPath);
        // AddPipeline must succeed despite the abandoned lock. The new id is 2 because the default
        // pipeline holds 1.
        var added = registry.AddPipeline("Sales");
        Assert.Equal(2, added.Id);

        var oldDir = RunLogger.PipelineLogDirectory(2, "Sales");
        Directory.CreateDirectory(oldDir);
        File.WriteAllText(Path.Combine(oldDir, "sync-old.log"), "x");
        Exception? error = null;
        // The rename runs on a different thread from the one that took the lock in AddPipeline.
        // Any exception is captured so that it can be asserted on the test thread.
        var other = new Thread(() => { try { registry.RenamePipeline(2, "Revenue"); } catch (Exception ex) { error = ex; } });
        other.Start();
        other.Join();
        Assert.Null(error);
        Assert.Equal("Revenue", registry.Find(2)!.Name);
        // The log folder is named after the pipeline, so a rename moves the folder together with
        // its files.
        Assert.False(Directory.Exists(oldDir));
        Assert.True(File.Exists(Path.Combine(RunLogger.PipelineLogDirectory(2, "Revenue"), "sync-old.log")));

        registry.DeletePipeline(1);
        Assert.Null(registry.Find(1));
        // With pipeline 1 deleted, pipeline 2 is the last one left, and deleting it throws.
        Assert.Throws<InvalidOperationException>(() => registry.DeletePipeline(2));
    }

    [Fact]
    public void LegacyConfigIsMigratedOnceWithBackup()
    {
        // This is the shape before pipelines existed: source and table_mappings sit at the root,
        // with a single source_pk_name string.
        var legacy = """{"source":{"hostname":"old-host"},"table_mappings":[{"source_table_name":"t","source_pk_name":"id"}]}""";
        File.WriteAllText(_env.ConfigPath, legacy);

        var entries = new PipelineRegistry(_env.ConfigPath).LoadAll();
        var only = Assert.Single(entries);
        Assert.Equal(("Default pipeline", "old-host"), (only.Name, only.Config.Source.Hostname));
        // The single key name becomes a one-element SourcePkNames list.
        Assert.Equal(new[] { "id" }, only.Config.TableMappings[0].SourcePkNames);
        // The backup holds the file byte for byte as it was before migration.
        Assert.Equal(legacy, File.ReadAllText(_env.ConfigPath + ".pre-multipipeline-backup"));
        Assert.True(JsonNode.Parse(File.ReadAllText(_env.ConfigPath))!.AsObject().ContainsKey("pipelines"));
    }

    [Fact]
    public void UnreadableConfigIsBackedUpAndNeverOverwritten()
    {
        File.WriteAllText(_env.ConfigPath, "{ not json");
        // The exception message must report that the file was left untouched. The following lines
        // check that its content is unchanged and that exactly one config.json.corrupt-* copy
        // holds the same text.
        var ex = Assert.Throws<InvalidDataException>(() => new PipelineRegistry(_env.ConfigPath).LoadAll());
        Assert.Contains("left untouched", ex.Message);
        Assert.Equal("{ not json", File.ReadAllText(_env.ConfigPath));
        var backup = Assert.Single(Directory.GetFiles(_env.Dir, "config.json.corrupt-*"));
        Assert.Equal("{ not json", File.ReadAllText(backup));
    }

    [Fact]
    public void MaxConcurrentPipelinesSurvivesTheRegistrysOwnSaves()
    {
        var registry = new PipelineRegistry(_env.ConfigPath);
        registry.LoadAll();
        var root = JsonNode.Parse(File.ReadAllText(_env.ConfigPath))!.AsObject();
        // The setting is written straight into the file, outside the registry, after LoadAll has
        // created the file.
        root["max_concurrent_pipelines"] = 3;
        File.WriteAllText(_env.ConfigPath, root.ToJsonString());

        // AddPipeline saves the file, and that save must carry the value 3 over rather than
        // dropping it or resetting it.
        registry.AddPipeline("Another");
        Assert.Equal(3, registry.MaxConcurrentPipelines);
        Assert.Equal(3, (int)JsonNode.Parse(File.ReadAllText(_env.ConfigPath))!["max_concurrent_pipelines"]!);
    }
}
