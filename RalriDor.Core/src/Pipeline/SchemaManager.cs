using RalriDor.Core.Logging;
using RalriDor.Core.Models;
using RalriDor.Core.Sources;
using RalriDor.Core.Targets;

namespace RalriDor.Core.Pipeline;

// Synchronizes the source schema into the target: creates any missing target schema/table, adds
// missing columns, and maintains the source→target table/column name mappings.
// Works for SQL targets (Postgres, BigQuery).
//
// Two mapping modes:
//   - Single source: one table per source table, prefix applied per-table.
//   - All databases: one table per database::schema::table, prefix applied to the whole (globally
//     unique) name.
//
// Also handles merging tables from several databases into one target table, and scalar / composite
// primary keys.
public sealed class SchemaManager
{
    private readonly ISource _source;
    private readonly ITarget _target;
    private readonly AppConfig _config;
    private readonly RunLogger _log;

    // Per-table synchronization failures swallowed so one bad table doesn't take the whole profile
    // down; callers read this after SynchronizeAsync returns to decide whether to flag the run.
    public int SchemaSyncFailures { get; private set; }

    // Databases whose discovery failed this run; their saved mappings are not pruned.
    private readonly HashSet<string> _undiscoveredDbs = new(StringComparer.OrdinalIgnoreCase);

    public SchemaManager(ISource source, ITarget target, AppConfig config, RunLogger log)
    {
        _source = source;
        _target = target;
        _config = config;
        _log = log;
    }

    public async Task<IReadOnlyList<TargetLoadPlan>> SynchronizeAsync(
        CancellationToken ct,
        Func<CancellationToken, Task>? onGroupSynced = null)
    {
        // Merging is only possible in all-databases mode; in single-source mode the strategy
        // setting is ignored.
        var allMode = SyncModes.IsAll(_config.Source.SyncMode);
        var merge = allMode && MultiDbStrategies.IsMerge(_config.Source.MultiDbStrategy);

        // Pre-validate connection settings upfront so empty hostnames produce a clear message
        // instead of an opaque IOException at connection time.
        if (string.Equals(_config.Source.DbType, "ODBC", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(_config.Source.ConnectionString))
                throw new InvalidOperationException("Source DSN / connection string is not configured. Open the Source tab and fill in the connection details.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(_config.Source.Hostname))
                throw new InvalidOperationException("Source hostname is not configured. Open the Source tab and fill in the connection details.");
        }
        if (!allMode)
        {
            if (string.IsNullOrWhiteSpace(_config.Source.DbName))
                throw new InvalidOperationException("Source database name is not configured.");
            if (string.IsNullOrWhiteSpace(_config.Source.SchemaName))
                throw new InvalidOperationException("Source schema name is not configured.");
        }
        if (string.Equals(_config.Target.DbType, "Postgres", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(_config.Target.Hostname))
                throw new InvalidOperationException("Target hostname is not configured. Open the Target tab and fill in the connection details.");
        }
        else if (string.Equals(_config.Target.DbType, "Bigquery", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(_config.Target.DbType, "BigQuery", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(_config.Target.DbType, "Selvidor", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(_config.Target.Key))
                throw new InvalidOperationException("Target BigQuery key (service-account JSON) is not configured.");
            if (string.IsNullOrWhiteSpace(_config.Target.Region))
                throw new InvalidOperationException("Target BigQuery region is not configured.");
        }
        if (string.IsNullOrWhiteSpace(_config.Target.DbName))
            throw new InvalidOperationException("Target database name is not configured.");
        if (string.IsNullOrWhiteSpace(_config.Target.SchemaName))
            throw new InvalidOperationException("Target schema name is not configured.");

        // Log where this sync run will connect to. When auth mode is Windows we omit the
        // username field entirely since no SQL login is in play; otherwise we include it so the
        // log makes it clear which identity a sync is going through.
        var sourceAuth = string.Equals(_config.Source.AuthMode, "WindowsAuth", StringComparison.OrdinalIgnoreCase)
            ? "auth=Windows"
            : $"auth=Sql user={_config.Source.Username}";
        // Hostname and port are logged even for ODBC, where they may be empty.
        var sourceScope = allMode ? "scope=all-databases" : $"db={_config.Source.DbName} schema={_config.Source.SchemaName}";
        _log.Info(LogSource.Source, "Source connection",
            $"{_config.Source.Type} {_config.Source.DbType} {_config.Source.Hostname}:{_config.Source.Port} {sourceScope} {sourceAuth}");
        var targetPrefix = string.IsNullOrWhiteSpace(_config.Target.TablePrefix)
            ? "" : $" tablePrefix='{_config.Target.TablePrefix}'";
        _log.Info(LogSource.Target, "Target connection", string.Equals(_config.Target.DbType, "Postgres", StringComparison.OrdinalIgnoreCase)
            ? $"Postgres {_config.Target.Hostname}:{_config.Target.Port} db={_config.Target.DbName} schema={_config.Target.SchemaName} user={_config.Target.Username} ssl={_config.Target.SslMode}{targetPrefix}"
            : $"BigQuery project={_config.Target.DbName} dataset={_config.Target.SchemaName} region={_config.Target.Region}{targetPrefix}");

        if (!await _target.DatabaseExistsAsync(ct))
        {
            _log.Error(LogSource.Target, "Check target DB", $"DB '{_config.Target.DbName}' does not exist");
            throw new InvalidOperationException($"Target database '{_config.Target.DbName}' does not exist");
        }
        _log.Info(LogSource.Target, "Check target DB", $"DB '{_config.Target.DbName}' OK");

        // Target identifiers are sanitized for the target engine. BigQuery datasets and tables do not
        // allow source-side or configured punctuation such as '-' anywhere in the identifier.
        var targetSchema = NormalizeTargetSchemaName(_config.Target.SchemaName);
        // The normalized name is written back into the config so that later stages and the saved
        // profile use the same identifier as the target.
        _config.Target.SchemaName = targetSchema;

        if (!await _target.SchemaExistsAsync(targetSchema, ct))
        {
            await _target.CreateSchemaAsync(targetSchema, ct);
            _log.Info(LogSource.Target, "Create target schema", $"Created '{targetSchema}'");
        }
        else
        {
            _log.Info(LogSource.Target, "Check target schema", $"Schema '{targetSchema}' OK");
        }

        // Discover the source tables (+ views if the profile asks for them) to sync.
        var refs = allMode ? await DiscoverAllAsync(ct) : await DiscoverSingleAsync(ct);
        var mappings = new List<TableMapping>();

        // Grouping keeps one bulk schema fetch and one progress callback per (db, schema) pair.
        foreach (var group in refs.GroupBy(r => (r.Db, r.Schema)))
        {
            ct.ThrowIfCancellationRequested();
            var groupRefs = group.ToList();
            var tableNames = groupRefs.Select(r => r.Table).ToList();

            // Bulk-fetch all table schemas for this (db, schema) group in one roundtrip so ODBC-based
            // sources don't pay the per-table metadata cost N times.
            IReadOnlyDictionary<string, TableSchema>? groupSchemas = null;
            // A failed bulk fetch is logged but is not counted as a failure. groupSchemas stays
            // null and each table falls back to its own GetTableSchemaAsync call, which can still
            // fail per table.
            try { groupSchemas = await _source.GetAllTableSchemasAsync(group.Key.Db, group.Key.Schema, tableNames, ct); }
            catch (Exception ex)
            {
                _log.Error(LogSource.Source, $"Bulk schema fetch {group.Key.Db}.{group.Key.Schema}", ex.Message);
            }

            foreach (var tref in groupRefs)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var mapping = await UpdateMappingAsync(tref, allMode, merge, groupSchemas, ct);
                    if (mapping is not null) mappings.Add(mapping);
                }
                catch (Exception ex)
                {
                    // A statement cancelled by a stop ends the run as cancelled, not as a failed table.
                    ct.ThrowIfCancellationRequested();
                    _log.Error(LogSource.Pipeline, $"Synchronize table {QualifyRef(tref)}", ex.Message);
                    SchemaSyncFailures++;
                }
            }
            // Let the caller persist progress after each (db, schema) group so the artifacts
            // update progressively rather than only after the whole sync completes.
            if (onGroupSynced is not null)
            {
                // A failure in the progress callback is swallowed without logging and is not
                // counted in SchemaSyncFailures. Cancellation thrown inside it is also swallowed;
                // the next ThrowIfCancellationRequested then stops the sync.
                try { await onGroupSynced(ct); } catch { /* persist failures don't halt sync */ }
            }
            // Dropping the reference lets the group's schemas be collected before the next group
            // is fetched.
            groupSchemas = null;
        }

        // Prune mappings for source tables that are no longer in the (currently filtered) discovery
        // set — renamed upstream, or just outside the current keyword filter.
        var discovered = new HashSet<string>(refs.Select(RefKey), StringComparer.OrdinalIgnoreCase);
        // The discovery set comes from the current keyword filters, so narrowing a filter removes
        // the mappings of the excluded tables; tables whose schema step threw are still in the
        // discovery set, and those of a database whose discovery failed are skipped, so both keep
        // their mappings.
        var prunedCount = _config.TableMappings.RemoveAll(m => !discovered.Contains(MappingKey(m)) && !_undiscoveredDbs.Contains(m.SourceDbName));
        if (prunedCount > 0)
        {
            _log.Info(LogSource.Pipeline, "Prune table mappings",
                $"Removed {prunedCount} obsolete table mapping(s)");
        }

        // Build the (possibly merged) target table plans and make sure the target side is ready.
        if (merge)
            return await BuildMergedPlansAsync(mappings, targetSchema, ct);

        return await BuildSeparatePlansAsync(mappings, targetSchema, ct);
    }

    // ------------------------------------------------------------------ discovery

    private async Task<List<SourceTableRef>> DiscoverSingleAsync(CancellationToken ct)
    {
        var dbExists = await _source.DatabaseExistsAsync(_config.Source.DbName, ct);
        if (!dbExists) { _log.Error(LogSource.Source, "Check source DB", $"DB '{_config.Source.DbName}' does not exist"); throw new InvalidOperationException($"Source database '{_config.Source.DbName}' does not exist"); }
        _log.Info(LogSource.Source, "Check source DB", $"DB '{_config.Source.DbName}' OK");

        var schemaExists = await _source.SchemaExistsAsync(_config.Source.DbName, _config.Source.SchemaName, ct);
        if (!schemaExists) { _log.Error(LogSource.Source, "Check source schema", $"Schema '{_config.Source.SchemaName}' does not exist"); throw new InvalidOperationException($"Source schema '{_config.Source.SchemaName}' does not exist"); }
        _log.Info(LogSource.Source, "Check source schema", $"Schema '{_config.Source.SchemaName}' OK");

        var (tables, views) = await _source.ListTablesAndViewsAsync(_config.Source.DbName, _config.Source.SchemaName, _config.Source.IncludeViews, ct);
        var refs = tables.Select(t => new SourceTableRef(_config.Source.DbName, _config.Source.SchemaName, t, IsView: false)).ToList();
        if (_config.Source.IncludeViews)
        {
            refs.AddRange(views.Select(v => new SourceTableRef(_config.Source.DbName, _config.Source.SchemaName, v, IsView: true)));
            _log.Info(LogSource.Source, "Discover views", $"{views.Count} view(s) in {_config.Source.SchemaName}");
        }
        return refs;
    }

    // System databases that the engine always ships — never useful to ELT even when SyncMode=all.
    private static readonly HashSet<string> SystemDatabases =
        new(new[] { "master", "tempdb", "model", "msdb" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A failure inside one database is counted and skipped. That database's tables then drop out
    /// of refs for this run; their mappings are kept.
    /// </summary>
    private async Task<List<SourceTableRef>> DiscoverAllAsync(CancellationToken ct)
    {
        var dbFilter = _config.Source.DbIncludeKeywords;
        var schemaFilter = _config.Source.SchemaIncludeKeywords;
        var tableFilter = _config.Source.TableIncludeKeywords;
        var allDbs = await _source.ListDatabasesAsync(ct);
        // System databases are excluded before the keyword filter, so a filter cannot bring them
        // back.
        var dbs = allDbs
            .Where(d => !SystemDatabases.Contains(d))
            .Where(d => KeywordFilter.Matches(d, dbFilter))
            .ToList();
        _log.Info(LogSource.Source, "Discover databases",
            $"{dbs.Count} of {allDbs.Count} database(s) match" +
            (string.IsNullOrWhiteSpace(dbFilter) ? " (no filter)" : $" filter='{dbFilter}'"));

        var refs = new List<SourceTableRef>();
        foreach (var db in dbs)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var schemas = (await _source.ListSchemasAsync(db, ct))
                    .Where(s => KeywordFilter.Matches(s, schemaFilter))
                    .ToList();
                foreach (var schema in schemas)
                {
                    ct.ThrowIfCancellationRequested();
                    var (tables, views) = await _source.ListTablesAndViewsAsync(db, schema, _config.Source.IncludeViews, ct);
                    var filteredTables = tables.Where(t => KeywordFilter.Matches(t, tableFilter)).ToList();
                    foreach (var t in filteredTables) refs.Add(new SourceTableRef(db, schema, t, IsView: false));
                    _log.Info(LogSource.Source, "Discover tables", $"{db}.{schema}: {filteredTables.Count} of {tables.Count} table(s)");
                    if (_config.Source.IncludeViews)
                    {
                        var filteredViews = views.Where(v => KeywordFilter.Matches(v, tableFilter)).ToList();
                        foreach (var v in filteredViews) refs.Add(new SourceTableRef(db, schema, v, IsView: true));
                        _log.Info(LogSource.Source, "Discover views", $"{db}.{schema}: {filteredViews.Count} of {views.Count} view(s)");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(LogSource.Source, $"Discover database {db}", ex.Message);
                SchemaSyncFailures++;
                _undiscoveredDbs.Add(db);
            }
        }
        _log.Info(LogSource.Source, "Discover tables total", $"{refs.Count} table(s) across {dbs.Count} database(s)");
        return refs;
    }

    // ------------------------------------------------------------------ mapping

    private static string RefKey(SourceTableRef r) => $"{r.Db}|{r.Schema}|{r.Table}";
    private static string MappingKey(TableMapping m) => $"{m.SourceDbName}|{m.SourceSchemaName}|{m.SourceTableName}";

    private static string QualifyRef(SourceTableRef r) =>
        string.IsNullOrEmpty(r.Db) ? r.Table : $"{r.Db}.{r.Schema}.{r.Table}";

    // Updates (or creates) the TableMapping for one source table, adds/refreshes its column mappings,
    // and prunes columns that no longer exist. Returns the mapping, or null to skip the table.
    private async Task<TableMapping?> UpdateMappingAsync(
        SourceTableRef tref, bool allMode, bool merge,
        IReadOnlyDictionary<string, TableSchema>? groupSchemas,
        CancellationToken ct)
    {
        var sourceTable = tref.Table;
        // A table missing from the bulk result, for example because of a case difference in the
        // dictionary key, also falls back to the single-table fetch.
        var tableSchema = groupSchemas is not null && groupSchemas.TryGetValue(sourceTable, out var pre)
            ? pre
            : await _source.GetTableSchemaAsync(tref.Db, tref.Schema, sourceTable, ct);

        List<string> pkCols = tableSchema.PrimaryKeyColumns.ToList();

        // For a view, which has no real primary key, fall back to a column literally named
        // "id" (case-insensitive) as the declared unique key. If such a column exists but
        // isn't actually unique, skip the view — using a non-unique column as the ordering
        // key would make the cursor behaviour undefined, and we'd rather fail loudly than
        // silently sync the wrong rows.
        if (tref.IsView)
        {
            var idColumn = ViewIdColumn.Find(tableSchema.Columns);
            if (idColumn is null)
            {
                _log.Error(LogSource.Source, $"View missing id column {QualifyRef(tref)}",
                    "No column named 'id' (case-insensitive); skipping this view.");
                return null;
            }
            // Uniqueness is checked on the live data at every sync, so a view that later gains
            // duplicate ids is skipped from then on.
            var unique = await _source.IsColumnUniqueAsync(tref.Db, tref.Schema, tref.Table, idColumn.Name, ct);
            if (!unique)
            {
                _log.Error(LogSource.Source, $"View id column not unique {QualifyRef(tref)}",
                    $"Column '{idColumn.Name}' contains duplicate values; cannot use it as a stable ordering key. Skipping this view.");
                return null;
            }
            // For a view the id column always replaces whatever PK metadata the source reported.
            pkCols = new List<string> { idColumn.Name };
        }

        if (pkCols.Count > 1)
            _log.Info(LogSource.Source, "Composite primary key",
                $"{QualifyRef(tref)} uses ({string.Join(", ", pkCols)}) as its primary key.");

        // Source metadata is stored in the profile JSON. For ODBC sources the engine can split the
        // physical name into db/schema, but profiles may also keep the original dotted name with the
        // db/schema fields empty. The empty-field wildcard below treats that malformed ODBC row as
        // the same mapping.
        // Matching is by table name first; an empty stored db or schema acts as a wildcard, so two
        // tables with the same name in different schemas keep their own mappings.
        var mapping = _config.TableMappings.FirstOrDefault(m =>
            string.Equals(m.SourceTableName, sourceTable, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrEmpty(m.SourceDbName) || string.Equals(m.SourceDbName, tref.Db, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrEmpty(m.SourceSchemaName) || string.Equals(m.SourceSchemaName, tref.Schema, StringComparison.OrdinalIgnoreCase)));

        // All-databases mode (without merging) applies the prefix to the whole source-qualified name;
        // otherwise the prefix is applied to the plain source table name.
        var expectedTargetName = (allMode && !merge)
            ? NameSanitizer.SanitizeWithSourceQualifier(_config.Target.TablePrefix, tref.Db, tref.Schema, sourceTable)
            : NameSanitizer.SanitizeWithPrefix(_config.Target.TablePrefix, sourceTable);

        if (mapping is null)
        {
            mapping = new TableMapping
            {
                SourceDbName = tref.Db,
                SourceSchemaName = tref.Schema,
                SourceTableName = sourceTable,
                TargetTableName = expectedTargetName,
                SourcePkNames = pkCols
            };
            _config.TableMappings.Add(mapping);
            _log.Info(LogSource.Pipeline, "Add table mapping", $"{QualifyRef(tref)} -> {mapping.TargetTableName}");
        }
        else
        {
            // Refresh the source location — it may have moved between runs.
            mapping.SourceDbName = tref.Db;
            mapping.SourceSchemaName = tref.Schema;

            // Stored PK names are only filled in when they are empty, so a PK that changed at the
            // source is never picked up for an existing mapping. A view's id column is stored only
            // when the mapping had no PK before.
            if (mapping.SourcePkNames.Count == 0 && pkCols.Count > 0)
                mapping.SourcePkNames = pkCols;

            // Keep the target name in sync with the configured prefix. In all-databases mode the
            // expected name is enforced as a whole; otherwise the mapping is only re-prefixed when
            // its first token no longer matches the configured prefix.
            if (allMode)
            {
                if (!string.Equals(expectedTargetName, mapping.TargetTableName, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info(LogSource.Pipeline, "Rename table mapping", $"{QualifyRef(tref)}: {mapping.TargetTableName} -> {expectedTargetName}");
                    mapping.TargetTableName = expectedTargetName;
                }
            }
            else
            {
                var prefix = _config.Target.TablePrefix ?? "";
                // Only the first token is compared. If the prefix is unchanged but the
                // source-derived remainder differs, the stored name is kept; a table renamed only
                // in letter case stays mapped to its old target name.
                var existingPrefix = NameSanitizer.ExtractFirstToken(mapping.TargetTableName);
                var configuredPrefix = NameSanitizer.ExtractFirstToken(NameSanitizer.NormalizePrefix(prefix));
                if (!string.Equals(existingPrefix, configuredPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var expected = NameSanitizer.SanitizeWithPrefix(prefix, sourceTable);
                    if (!string.Equals(expected, mapping.TargetTableName, StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Info(LogSource.Pipeline, "Re-prefix table mapping", $"{mapping.SourceTableName}: {mapping.TargetTableName} -> {expected}");
                        mapping.TargetTableName = expected;
                    }
                }
            }
        }

        // Prune columns that no longer exist, then add/refresh the rest
        var sourceColNames = new HashSet<string>(
            tableSchema.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        var prunedCols = mapping.ColumnMappings.RemoveAll(cm => !sourceColNames.Contains(cm.SourceColumnName));
        if (prunedCols > 0) _log.Info(LogSource.Pipeline, $"Prune columns for {sourceTable}", $"Removed {prunedCols}");

        foreach (var col in tableSchema.Columns)
        {
            var colMap = mapping.ColumnMappings.FirstOrDefault(c => string.Equals(c.SourceColumnName, col.Name, StringComparison.OrdinalIgnoreCase));
            var generic = _source.TypeMapper.ToGeneric(col.DataType);

            if (colMap is null)
            {
                colMap = new ColumnMapping
                {
                    SourceColumnName = col.Name,
                    SourceColumnType = col.DataType,
                    TargetColumnName = NameSanitizer.Sanitize(col.Name),
                    TargetColumnType = _target.TypeMapper.ToNative(generic)
                };
                mapping.ColumnMappings.Add(colMap);
            }
            else
            {
                colMap.SourceColumnType = col.DataType;
                var expectedNative = _target.TypeMapper.ToNative(generic);
                // The stored target type is only ever widened, never narrowed. Merge of the
                // previous target generic with the source generic means a column that shrank at
                // the source keeps its wider target type.
                if (!TypesEquivalent(colMap.TargetColumnType, expectedNative))
                {
                    var merged = GenericTypes.Merge(_target.TypeMapper.ToGeneric(colMap.TargetColumnType), generic);
                    colMap.TargetColumnType = _target.TypeMapper.ToNative(merged);
                }
            }
        }

        return mapping;
    }

    // ------------------------------------------------------------------ plan building

    // One target table per (unique) source table. Existing tables that drifted are altered
    // additively: new columns are added, changed column types are widened to the merged generic type.
    private async Task<IReadOnlyList<TargetLoadPlan>> BuildSeparatePlansAsync(
        IReadOnlyList<TableMapping> mappings, string targetSchema, CancellationToken ct)
    {
        var plans = new List<TargetLoadPlan>();
        foreach (var mapping in mappings)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await EnsureSeparateTargetTableAsync(mapping, targetSchema, ct);
                plans.Add(BuildSingleSourcePlan(mapping));
            }
            catch (Exception ex)
            {
                ct.ThrowIfCancellationRequested();
                _log.Error(LogSource.Pipeline, $"Ensure target table {mapping.TargetTableName}", ex.Message);
                SchemaSyncFailures++;
            }
        }
        return plans;
    }

    private async Task EnsureSeparateTargetTableAsync(TableMapping mapping, string targetSchema, CancellationToken ct)
    {
        // A new table is created without a primary key, even when the source has one.
        if (!await _target.TableExistsAsync(targetSchema, mapping.TargetTableName, ct))
        {
            var cols = mapping.ColumnMappings.Select(c => (c.TargetColumnName, c.TargetColumnType)).ToList();
            await _target.CreateTableAsync(targetSchema, mapping.TargetTableName, cols, null, ct);
            _log.Info(LogSource.Target, "Create target table", $"{targetSchema}.{mapping.TargetTableName}");
            return;
        }

        var desiredCols = mapping.ColumnMappings.Select(c => (c.TargetColumnName, c.TargetColumnType)).ToList();
        await WithStreamsAttachedRecoveryAsync(
            targetSchema, mapping.TargetTableName,
            alignColumns: async () =>
            {
                var actualCols = await _target.GetColumnsAsync(targetSchema, mapping.TargetTableName, ct);
                foreach (var cm in mapping.ColumnMappings)
                {
                    if (!actualCols.TryGetValue(cm.TargetColumnName, out var actualType))
                    {
                        await _target.AddColumnAsync(targetSchema, mapping.TargetTableName, cm.TargetColumnName, cm.TargetColumnType, ct);
                        _log.Info(LogSource.Target, "Add column", $"{targetSchema}.{mapping.TargetTableName}.{cm.TargetColumnName} {cm.TargetColumnType}");
                    }
                    else if (!TypesEquivalent(actualType, cm.TargetColumnType))
                    {
                        var oldGeneric = _target.TypeMapper.ToGeneric(actualType);
                        var newGeneric = _target.TypeMapper.ToGeneric(cm.TargetColumnType);
                        var merged = GenericTypes.Merge(oldGeneric, newGeneric);
                        var newNative = _target.TypeMapper.ToNative(merged);
                        // Merge can yield a type equivalent to the current one, for example when
                        // the target is already wider than the mapped type. In that case no ALTER
                        // is issued.
                        if (!TypesEquivalent(actualType, newNative))
                        {
                            await _target.AlterColumnTypeAsync(targetSchema, mapping.TargetTableName, cm.TargetColumnName, newNative, ct);
                            _log.Info(LogSource.Target, "Alter column type", $"{targetSchema}.{mapping.TargetTableName}.{cm.TargetColumnName} {actualType} -> {newNative}");
                        }
                        // The mapping is updated even when no ALTER was issued. In that case
                        // newNative was equivalent to the actual type, so the mapping now records
                        // the table's real type.
                        cm.TargetColumnType = newNative;
                    }
                }
            },
            recreateCols: desiredCols,
            recreatePk: null,
            ct: ct);
    }

    private TargetLoadPlan BuildSingleSourcePlan(TableMapping m)
    {
        var targetCols = m.ColumnMappings.Select(c => new TargetColumn
        {
            Name = c.TargetColumnName,
            Generic = _target.TypeMapper.ToGeneric(c.TargetColumnType)
        }).ToList();

        // ORDER BY / OVER columns — the full source PK for a table, the single identifier for a
        // view (views keep one column in SourcePkNames by design).
        var orderBy = m.SourcePkNames.Count > 0
            ? m.SourcePkNames
            : new[] { m.ColumnMappings.FirstOrDefault()?.SourceColumnName }.Where(c => c is not null).Cast<string>().ToList();

        return new TargetLoadPlan
        {
            TargetTableName = m.TargetTableName,
            TargetColumns = targetCols,
            Merged = false,
            Sources = new[]
            {
                new SourceLoad
                {
                    Db = SrcDb(m),
                    Schema = SrcSchema(m),
                    Table = m.SourceTableName,
                    Columns = m.ColumnMappings,
                    OrderByColumns = orderBy
                }
            }
        };
    }

    // Many source tables → one target table per target table name. Every merged table carries
    // source_db + source_schema columns together with the source table's primary key, which all
    // together form the target table's PK.
    private async Task<IReadOnlyList<TargetLoadPlan>> BuildMergedPlansAsync(
        IReadOnlyList<TableMapping> mappings, string targetSchema, CancellationToken ct)
    {
        var plans = new List<TargetLoadPlan>();

        // Group mappings by target table name so multiple source databases / tables merge into one table per name.
        var groups = mappings.GroupBy(m => m.TargetTableName, StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();
            var targetName = group.Key;
            var chosen = group.ToList();

            // Drop any source having no primary key — merging requires a real PK to keep rows uniquely
            // identifiable across the (db, schema, table) merge.
            var withPk = new List<TableMapping>();
            foreach (var s in chosen)
            {
                // PkTargetColumns also returns empty when a listed PK column is missing from the
                // column mappings, so such sources are skipped as if they had no PK.
                if (PkTargetColumns(s).Count == 0)
                    _log.Error(LogSource.Pipeline, $"Merge skip {Qualify(s)}", $"No primary key; cannot merge into '{targetName}'. Skipping this source table.");
                else
                    withPk.Add(s);
            }
            if (withPk.Count == 0) continue;

            // All merged sources must describe the same logical entity — same PK column count + matching types
            var canonicalPk = PkTargetColumns(withPk[0]);
            var mismatch = withPk.FirstOrDefault(s => !PkColumnsEquivalent(PkTargetColumns(s), canonicalPk));
            if (mismatch is not null)
            {
                _log.Error(LogSource.Pipeline, $"Merge skip table '{targetName}'",
                    $"Source tables disagree on primary key: {Qualify(mismatch)} has ({DescribePk(PkTargetColumns(mismatch))}) " +
                    $"vs ({DescribePk(canonicalPk)}). Skipping the whole merged table.");
                continue;
            }

            // Merged target = source_db + source_schema + union of all source columns
            var targetCols = new List<TargetColumn>
            {
                new() { Name = "source_db", Generic = GenericType.Varchar },
                new() { Name = "source_schema", Generic = GenericType.Varchar }
            };
            targetCols.AddRange(BuildUnionColumns(withPk));

            // Source-table PK columns that together form the target table's composite PK
            // (always together with source_db + source_schema).
            var canonicalPkCols = canonicalPk.Select(p => p.TargetName).ToList();

            try
            {
                // Ensure (or align) the target table for this merged table name
                await EnsureMergedTargetTableAsync(targetSchema, targetName, targetCols, canonicalPkCols, ct);
            }
            catch (Exception ex)
            {
                ct.ThrowIfCancellationRequested();
                _log.Error(LogSource.Pipeline, $"Ensure merged table '{targetName}'", ex.Message);
                SchemaSyncFailures++;
                continue;
            }

            var sources = withPk.Select(m => new SourceLoad
            {
                Db = SrcDb(m),
                Schema = SrcSchema(m),
                Table = m.SourceTableName,
                Columns = m.ColumnMappings,
                OrderByColumns = m.SourcePkNames
            }).ToList();

            plans.Add(new TargetLoadPlan
            {
                TargetTableName = targetName,
                TargetColumns = targetCols,
                Sources = sources,
                Merged = true
            });

            _log.Info(LogSource.Pipeline, "Merge table",
                $"'{targetName}' <- {sources.Count} source table(s); pk=(source_db, source_schema, {string.Join(", ", canonicalPkCols)})");
        }
        return plans;
    }

    // source_db + source_schema + source PK are the target table's compound primary key (always).
    private async Task EnsureMergedTargetTableAsync(string targetSchema, string targetName, IReadOnlyList<TargetColumn> targetCols,
                                                    IReadOnlyList<string> pkOriginalCols, CancellationToken ct)
    {
        // source_db and source_schema lead the key, so the same source PK value coming from two
        // databases becomes two distinct rows.
        var pkColumns = new List<string> { "source_db", "source_schema" };
        pkColumns.AddRange(pkOriginalCols);

        if (!await _target.TableExistsAsync(targetSchema, targetName, ct))
        {
            var cols = targetCols.Select(c => (c.Name, _target.TypeMapper.ToNative(c.Generic))).ToList();
            // The PK is only passed when the table is created. For an existing table, the key is
            // only applied if the streams recovery recreates it.
            await _target.CreateTableAsync(targetSchema, targetName, cols, pkColumns, ct);
            _log.Info(LogSource.Target, "Create merged target table", $"{targetSchema}.{targetName}");
            return;
        }

        // Target already exists — ensure every default + source column is present with a wide enough type
        var desiredCols = targetCols.Select(c => (c.Name, _target.TypeMapper.ToNative(c.Generic))).ToList();
        await WithStreamsAttachedRecoveryAsync(
            targetSchema, targetName,
            alignColumns: async () =>
            {
                var actualCols = await _target.GetColumnsAsync(targetSchema, targetName, ct);
                foreach (var c in targetCols)
                {
                    var native = _target.TypeMapper.ToNative(c.Generic);
                    if (!actualCols.TryGetValue(c.Name, out var actualType))
                    {
                        await _target.AddColumnAsync(targetSchema, targetName, c.Name, native, ct);
                        _log.Info(LogSource.Target, "Add column", $"{targetSchema}.{targetName}.{c.Name} {native}");
                    }
                    else if (!TypesEquivalent(actualType, native))
                    {
                        var oldGeneric = _target.TypeMapper.ToGeneric(actualType);
                        var merged = GenericTypes.Merge(oldGeneric, c.Generic);
                        var newNative = _target.TypeMapper.ToNative(merged);
                        if (!TypesEquivalent(actualType, newNative))
                        {
                            await _target.AlterColumnTypeAsync(targetSchema, targetName, c.Name, newNative, ct);
                            _log.Info(LogSource.Target, "Alter column type", $"{targetSchema}.{targetName}.{c.Name} {actualType} -> {newNative}");
                        }
                    }
                }
            },
            recreateCols: desiredCols,
            recreatePk: pkColumns,
            ct: ct);
    }

    // Union of all source columns for a merged target — by target name, widest type, ordered by first appearance.
    private List<TargetColumn> BuildUnionColumns(IReadOnlyList<TableMapping> sources)
    {
        var order = new List<string>();
        var types = new Dictionary<string, GenericType>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in sources)
        {
            foreach (var col in s.ColumnMappings)
            {
                var t = _target.TypeMapper.ToGeneric(col.TargetColumnType);
                // Names are compared case-insensitively, so "Id" and "id" collapse into one
                // column. Its type is the merged widest type, and it keeps the spelling of its
                // first appearance. Example: INT in db A and BIGINT in db B become one BIGINT
                // column.
                if (types.TryGetValue(col.TargetColumnName, out var existing))
                    types[col.TargetColumnName] = GenericTypes.Merge(existing, t);
                else
                {
                    types[col.TargetColumnName] = t;
                    order.Add(col.TargetColumnName);
                }
            }
        }
        return order.Select(n => new TargetColumn { Name = n, Generic = types[n] }).ToList();
    }

    // (targetColumnName, nativeType) of a mapping's source-PK columns, in declared order.
    // Empty if any listed PK column is somehow missing from ColumnMappings.
    private static IReadOnlyList<(string TargetName, string TargetType)> PkTargetColumns(TableMapping m)
    {
        var result = new List<(string, string)>();
        foreach (var pk in m.SourcePkNames)
        {
            var cm = m.ColumnMappings.FirstOrDefault(c => string.Equals(c.SourceColumnName, pk, StringComparison.OrdinalIgnoreCase));
            // Returning empty rather than a partial list makes a stale PK reference look like a
            // missing PK, never like a shorter key.
            if (cm is null) return Array.Empty<(string, string)>();
            result.Add((cm.TargetColumnName, cm.TargetColumnType));
        }
        return result;
    }

    // Two source PK column lists are equivalent if same length + each (name, type) pair matches in order.
    private static bool PkColumnsEquivalent(
        IReadOnlyList<(string TargetName, string TargetType)> a,
        IReadOnlyList<(string TargetName, string TargetType)> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].TargetName, b[i].TargetName, StringComparison.OrdinalIgnoreCase)) return false;
            if (!TypesEquivalent(a[i].TargetType, b[i].TargetType)) return false;
        }
        return true;
    }

    private static string DescribePk(IReadOnlyList<(string TargetName, string TargetType)> pk)
        => string.Join(", ", pk.Select(p => $"{p.TargetName} {p.TargetType}"));

    /// <summary>
    /// Mappings with empty db or schema, such as single-mode or ODBC rows, fall back to the
    /// configured source location.
    /// </summary>
    private string SrcDb(TableMapping m) => !string.IsNullOrEmpty(m.SourceDbName) ? m.SourceDbName : _config.Source.DbName;
    private string SrcSchema(TableMapping m) => !string.IsNullOrEmpty(m.SourceSchemaName) ? m.SourceSchemaName : _config.Source.SchemaName;

    private static string Qualify(TableMapping m)
        => !string.IsNullOrEmpty(m.SourceDbName) ? $"{m.SourceDbName}.{m.SourceSchemaName}.{m.SourceTableName}" : m.SourceTableName;

    public static string NormalizeTargetSchemaName(string? name) => NameSanitizer.Sanitize(name);

    // ------------------------------------------------------------------ BigQuery recovery helpers

    // Aligning the columns of a BigQuery table can fail while write streams are still attached to it.
    // Match the stable core phrase "streams attached" so message variants are not missed.
    //
    // Recovery: drop the table and recreate it empty; the data is reloaded from the source afterwards.
    private async Task WithStreamsAttachedRecoveryAsync(
        string targetSchema, string targetName,
        Func<Task> alignColumns,
        IReadOnlyList<(string Name, string Type)> recreateCols,
        IReadOnlyList<string>? recreatePk,
        CancellationToken ct)
    {
        try
        {
            await alignColumns();
        }
        catch (Exception ex) when (IsStreamsAttached(ex))
        {
            _log.Warning(LogSource.Target, $"Streams attached — recreating {targetName}",
                $"Dropping and recreating {targetSchema}.{targetName} to clear BQ write streams");
            await _target.DropTableAsync(targetSchema, targetName, ct);
            // The table is recreated empty from the desired column list, so every row it held is
            // lost. Only exceptions whose message contains "streams attached" take this path; any
            // other failure propagates to the caller's per-table catch.
            await _target.CreateTableAsync(targetSchema, targetName, recreateCols, recreatePk, ct);
            _log.Info(LogSource.Target, "Recreated table", $"{targetSchema}.{targetName}");
        }
    }

    private static bool IsStreamsAttached(Exception ex) =>
        ex.Message.Contains("streams attached", StringComparison.OrdinalIgnoreCase);

    // Compare type strings tolerating spacing/case/alias differences (e.g. "varchar" vs "character varying").
    private static bool TypesEquivalent(string a, string b)
    {
        // Aliases are replaced before spaces are removed, because the replacement strings contain
        // spaces. The chain order matters: "timestamp with time zone" must be rewritten before any
        // shorter pattern could match inside it.
        string Norm(string s) => s.ToLowerInvariant()
            .Replace("character varying", "varchar")
            .Replace("double precision", "float8")
            .Replace("timestamp with time zone", "timestamptz")
            .Replace("timestamp without time zone", "timestamp")
            .Replace(" ", "");
        return Norm(a) == Norm(b);
    }
}
