using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Targets;

/// <summary>
/// Light abstraction over the warehouse target (Snowflake / Postgres / SQL Server / BigQuery).
/// Used to prepare the target and to upload. Mirrors DaldaraOriginAgent's ITarget
/// minus the Daldara-specific bits (UpdateTableConfig, ErrorMessage*, AlterTable).
/// </summary>
public interface ITarget {
    /// <summary>Human-readable name for logs and the validation footer.</summary>
    string DisplayName { get; }

    /// <summary>Per-target type mapper. Selected by ConnectionManager from config TargetType.</summary>
    ITargetTypeMapper TypeMapper { get; }

    /// <summary>
    /// Expected to throw when the target cannot be reached or authenticated; there is no result
    /// value to check.
    /// </summary>
    Task TestConnectionAsync(CancellationToken ct);

    /// <summary>Returns true if the target database exists and is ready for ensuring schemas.</summary>
    Task<bool> DatabaseExistsAsync(CancellationToken ct);

    Task<bool> SchemaExistsAsync(string schemaName, CancellationToken ct);

    /// <summary>Creates schema and its child tables (logs, table_configs, data_status, steps, table_history, dependencies) per the logging spec, plus the live data tables.</summary>
    Task CreateSchemaAsync(string schemaName, CancellationToken ct);

    Task<bool> TableExistsAsync(string schemaName, string tableName, CancellationToken ct);

    /// <summary>
    /// Creates a live data table. <paramref name="columns"/> is a list of (column name, target SQL type) tuples
    /// produced by GenericTypeMapper.ToColumnType for each target.
    /// </summary>
    Task CreateTableAsync(string schemaName, string tableName, IReadOnlyList<(string Name, string Type)> columns, IReadOnlyList<string> primaryKeyColumns, CancellationToken ct);

    Task DropTableAsync(string schemaName, string tableName, CancellationToken ct);

    /// <summary>Returns the existing columns of a live table as (column name, target SQL type) tuples. Used for drift detection.</summary>
    Task<IReadOnlyDictionary<string, string>> GetColumnsAsync(string schemaName, string tableName, CancellationToken ct);

    /// <summary>Adds a column to an existing live table. Used for additive schema drift.</summary>
    Task AddColumnAsync(string schemaName, string tableName, string columnName, string columnType, CancellationToken ct);

    /// <summary>Changes the type of an existing column to another generic type's target SQL type. Used for incremental type drift.</summary>
    Task AlterColumnTypeAsync(string schemaName, string tableName, string columnName, string columnType, CancellationToken ct);

    /// <summary>Truncates a live table. Used by truncate-and-insert sync mode.</summary>
    Task TruncateAsync(string schemaName, string tableName, CancellationToken ct);

    /// <summary>
    /// Streams pre-buffered rows into the target using the native fastest path:
    /// COPY for Postgres, executemany for Snowflake/SQL Server Odbc, native Arrow upload for SQL Server SqlClient.
    /// </summary>
    Task BulkInsertAsync(string schemaName, string tableName, IReadOnlyList<string> columnNames, IReadOnlyList<GenericType> columnTypes, IReadOnlyList<object[]> rows, CancellationToken ct);

    /// <summary>Returns the row count of a live data table via COUNT(*). Used by output validation.</summary>
    Task<long> CountRowsAsync(string schemaName, string tableName, CancellationToken ct);

    /// <summary>MERGEs one <c>table_configs</c> row keyed by table name — version, schema map, settings, init table_watermark. Target half.</summary>
    Task UpsertConfigAsync(string schemaName, string configJson, CancellationToken ct);

    /// <summary>
    /// Bulk-inserts log rows into <c>{schema}.logs</c>, field-shaped per the logging spec: <c>value</c> is
    /// serialized compactly to NDJSON and logged in full (never inlined). Uses the target's native insert path —
    /// COPY on Postgres, executemany on SQL Server/Snowflake — NOT per-row execution. Connectorx never writes.
    /// </summary>
    Task AppendLogsAsync(string schemaName, IReadOnlyList<LogEntry> entries, CancellationToken ct);

    #region Bulk Load Methods

    /// <summary>Begins a bulk load transaction for a live data table.</summary>
    Task BeginBulkLoadAsync(string schemaName, string tableName, CancellationToken ct) { return Task.CompletedTask; }

    /// <summary>Commits the bulk load transaction for a live data table.</summary>
    Task CommitBulkLoadAsync(string schemaName, string tableName, CancellationToken ct) { return Task.CompletedTask; }

    #endregion
}
