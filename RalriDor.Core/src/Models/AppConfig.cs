/*
 * Defines the JSON shape of one pipeline's configuration: source connection and table selection,
 * target connection, schedule and batch settings, and table and column mappings. Attributes fix
 * the snake_case keys. Each property has an initializer, so a key missing from stored or patched
 * JSON keeps its default instead of becoming null. Two static helpers interpret the free-form mode
 * strings case-insensitively.
 */
using System.Text.Json.Serialization;

namespace RalriDor.Core.Models;

/// <summary>One pipeline's whole configuration, as stored under its entry in config.json.</summary>
public sealed class AppConfig
{
    /// <summary>
    /// Sections default to new instances, so JSON missing "source", "target" or "settings" still
    /// deserializes with default values in them.
    /// </summary>
    [JsonPropertyName("source")] public SourceConfig Source { get; set; } = new();
    [JsonPropertyName("target")] public TargetConfig Target { get; set; } = new();
    [JsonPropertyName("settings")] public Settings Settings { get; set; } = new();
    [JsonPropertyName("table_mappings")] public List<TableMapping> TableMappings { get; set; } = new();
}

public sealed class Settings
{
    /// <summary>daily, hourly, every_n_hours or weekly (SyncScheduler.ComputeNextRun).</summary>
    [JsonPropertyName("sync_frequency")] public string SyncFrequency { get; set; } = "daily";
    [JsonPropertyName("sync_start_time_utc")] public string SyncStartTimeUtc { get; set; } = "03:00:00";
    [JsonPropertyName("sync_interval_hours")] public int SyncIntervalHours { get; set; }
    [JsonPropertyName("sync_day_of_week")] public string SyncDayOfWeek { get; set; } = "";
    [JsonPropertyName("scheduled_sync_enabled")] public bool ScheduledSyncEnabled { get; set; } = true;
    /// <summary>Push the redacted config to the target's __config table.</summary>
    [JsonPropertyName("sync_config")] public bool SyncConfig { get; set; }
    /// <summary>Push each run's log lines to the target's __logs table.</summary>
    [JsonPropertyName("sync_logs")] public bool SyncLogs { get; set; }
    [JsonPropertyName("batch_size")] public int BatchSize { get; set; } = 10000;
}

public sealed class ColumnMapping
{
    [JsonPropertyName("source_column_name")] public string SourceColumnName { get; set; } = "";
    [JsonPropertyName("source_column_type")] public string SourceColumnType { get; set; } = "";
    [JsonPropertyName("target_column_name")] public string TargetColumnName { get; set; } = "";
    [JsonPropertyName("target_column_type")] public string TargetColumnType { get; set; } = "";
}

public sealed class SourceConfig
{
    [JsonPropertyName("type")] public string Type { get; set; } = "Other";
    [JsonPropertyName("db_type")] public string DbType { get; set; } = "SQL Server";
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    /// <summary>
    /// 1433 is the usual SQL Server port, matching the DbType default.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; } = 1433;
    [JsonPropertyName("auth_mode")] public string AuthMode { get; set; } = "SqlAuth";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    [JsonPropertyName("db_name")] public string DbName { get; set; } = "";
    [JsonPropertyName("schema_name")] public string SchemaName { get; set; } = "dbo";
    /// <summary>
    /// The JSON key is odbc_connection_string while the property is ConnectionString, so a patch
    /// must use the path source.odbc_connection_string.
    /// </summary>
    [JsonPropertyName("odbc_connection_string")] public string ConnectionString { get; set; } = "";
    [JsonPropertyName("include_views")] public bool IncludeViews { get; set; }
    [JsonPropertyName("sync_mode")] public string SyncMode { get; set; } = "single";
    [JsonPropertyName("db_include_keywords")] public string DbIncludeKeywords { get; set; } = "";
    [JsonPropertyName("schema_include_keywords")] public string SchemaIncludeKeywords { get; set; } = "";
    [JsonPropertyName("table_include_keywords")] public string TableIncludeKeywords { get; set; } = "";
    /// <summary>When sync mode = "all": "merge" (all databases become one schema) or "separate" (each database gets its own schema).</summary>
    [JsonPropertyName("multi_db_strategy")] public string MultiDbStrategy { get; set; } = "merge";
}

public static class SyncModes
{
    public const string Single = "single";
    public const string All = "all";

    /// <summary>
    /// "all" in any letter case returns true; "single", an empty string or any other value returns
    /// false.
    /// </summary>
    public static bool IsAll(string mode) => string.Equals(mode, All, StringComparison.OrdinalIgnoreCase);
}

public static class MultiDbStrategies
{
    public const string Merge = "merge";
    public const string Separate = "separate";

    /// <summary>
    /// Anything other than "separate" counts as merge: "", "MERGE" or a misspelling all return
    /// true, so merge is the fallback.
    /// </summary>
    public static bool IsMerge(string strategy) => !string.Equals(strategy, Separate, StringComparison.OrdinalIgnoreCase);
}

public sealed class TableMapping
{
    [JsonPropertyName("source_db_name")] public string SourceDbName { get; set; } = "";
    [JsonPropertyName("source_schema_name")] public string SourceSchemaName { get; set; } = "";
    [JsonPropertyName("source_table_name")] public string SourceTableName { get; set; } = "";
    [JsonPropertyName("target_table_name")] public string TargetTableName { get; set; } = "";
    /// <summary>
    /// A config that only has the older source_pk_name key deserializes with this list empty and
    /// the old value in LegacySourcePkName.
    /// </summary>
    [JsonPropertyName("source_pk_names")] public List<string> SourcePkNames { get; set; } = new();
    /// <summary>Legacy single-PK field (pre-composite-PK configs).</summary>
    [JsonPropertyName("source_pk_name")] public string? LegacySourcePkName { get; set; }
    [JsonPropertyName("column_mappings")] public List<ColumnMapping> ColumnMappings { get; set; } = new();
}

public sealed class TargetConfig
{
    [JsonPropertyName("db_type")] public string DbType { get; set; } = "Postgres";
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    /// <summary>
    /// 5432 is the usual PostgreSQL port, matching the Postgres DbType default.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; } = 5432;
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    [JsonPropertyName("ssl_mode")] public string SslMode { get; set; } = "Prefer";
    [JsonPropertyName("region")] public string Region { get; set; } = "";
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("db_name")] public string DbName { get; set; } = "";
    [JsonPropertyName("schema_name")] public string SchemaName { get; set; } = "";
    [JsonPropertyName("table_prefix")] public string TablePrefix { get; set; } = "";
}
