using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Sources;

/// <summary>
/// Vendor-agnostic source contract.
/// </summary>
public interface ISource
{
    /// <summary>Display name for the current connection.</summary>
    string DisplayName { get; }

    /// <summary>Per-source value normaliser.</summary>
    ISourceTypeMapper TypeMapper { get; }

    // ---------- Connection tests ----------
    Task TestConnectionAsync(CancellationToken ct);

    // ---------- Discovery: databases ----------
    Task<bool> DatabaseExistsAsync(string dbName, CancellationToken ct);
    Task<IReadOnlyList<string>> ListDatabasesAsync(CancellationToken ct);

    // ---------- Discovery: schemas ----------
    Task<bool> SchemaExistsAsync(string dbName, string schemaName, CancellationToken ct);
    Task<IReadOnlyList<string>> ListSchemasAsync(string dbName, CancellationToken ct);

    // ---------- Discovery: objects ----------
    Task<(IReadOnlyList<string> tables, IReadOnlyList<string> views)>
        ListTablesAndViewsAsync(string dbName, string schemaName, bool includeViews, CancellationToken ct);

    // ---------- Schema introspection ----------
    Task<TableSchema> GetTableSchemaAsync(string dbName, string schemaName, string tableName, CancellationToken ct);

    /// <summary>
    /// Get schemas for every named table, keyed by table name (case-insensitive).
    /// This default fetches each table in turn and honours cancellation between tables.
    /// </summary>
    async Task<IReadOnlyDictionary<string, TableSchema>> GetAllTableSchemasAsync(
        string dbName, string schemaName, IReadOnlyList<string> tableNames, CancellationToken ct)
    {
        // Keys ignore case, so two names that differ only by case share one entry and the later
        // table's schema wins. An empty name list yields an empty dictionary.
        var result = new Dictionary<string, TableSchema>(StringComparer.OrdinalIgnoreCase);

        foreach (var tableName in tableNames)
        {
            // Checked before each table, so cancellation stops the loop between fetches even if a
            // lookup does not observe the token itself.
            ct.ThrowIfCancellationRequested();
            // Each table is awaited before the next starts, so an implementation's schema lookup
            // never runs concurrently with itself. A failure on one table throws and discards the
            // schemas already fetched.
            result[tableName] = await GetTableSchemaAsync(dbName, schemaName, tableName, ct);
        }

        return result;
    }

    // ---------- Data extraction ----------
    Task<long> CountRowsAsync(string dbName, string schemaName, string tableName, CancellationToken ct);
    /// <summary>
    /// The column name is passed as given and is not validated here.
    /// </summary>
    Task<bool> IsColumnUniqueAsync(string dbName, string schemaName, string tableName, string columnName, CancellationToken ct);

    /// <summary>
    /// Stream rows. Returns (rowCount, DbDataReader) so the caller can iterate
    /// plain ADO.NET semantics regardless of the underlying provider.
    /// </summary>
    Task<(long rowCount, DbDataReader reader)> OpenReaderWithCountAsync(
        string dbName,
        string schemaName,
        string tableName,
        IReadOnlyList<string> columnNames,
        IReadOnlyList<string> orderByColumns,
        CancellationToken ct);
}
