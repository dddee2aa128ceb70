using System.Data;
using System.Data.Common;
using RalriDor.Core.Logging;
using RalriDor.Core.Models;
using RalriDor.Core.Sources;
using RalriDor.Core.Targets;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// Streams rows from the mapped source table and bulk-loads them
/// into the target's staging table. No bookmark advancement, no logic tables
/// — a table is done when its row counts match 1:1 against source.
/// </summary>
public sealed class DataSyncer
{
    private readonly ISource _source;
    private readonly ITarget _target;
    private readonly AppConfig _config;
    private readonly RunLogger _log;

    public DataSyncer(ISource source, ITarget target, AppConfig config, RunLogger log)
    {
        _source = source;
        _target = target;
        _config = config;
        _log = log;
    }

    public async Task<int> SyncAllAsync(
        IReadOnlyList<TargetLoadPlan> plans,
        CancellationToken ct,
        Func<CancellationToken, Task>? onTableSynced = null)
    {
        // A batch size of zero or less falls back to 10000 rows.
        var batchSize = _config.Settings.BatchSize > 0 ? _config.Settings.BatchSize : 10000;
        int tablesFailed = 0;
        foreach (var plan in plans)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Large column types (nvarchar(max), varbinary(max), text, image) need a
                // much smaller batch size to avoid exceeding BigQuery's per-request size
                // limits. Cap batch size at 500 when any large column is detected.
                var effectiveBatchSize = HasLargeColumns(plan) ? Math.Min(batchSize, 500) : batchSize;
                if (effectiveBatchSize != batchSize)
                {
                    _log.Info(LogSource.Pipeline, "Large column detected " + plan.TargetTableName,
                        $"reducing batch size from {batchSize} to {effectiveBatchSize}");
                }

                await SyncOneAsync(plan, effectiveBatchSize, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A driver cancels the running statement with its own exception when the run is
                // stopped; that table did not fail, the run was cancelled.
                ct.ThrowIfCancellationRequested();
                // One broken table (unreachable source, schema error,
                // quota/throttle exhaustion...) must not stop the run — the
                // remaining tables still need their turn.
                tablesFailed++;
                _log.Error(LogSource.Pipeline, "Sync table " + plan.TargetTableName, ex.Message);
            }
            // The callback runs after failed tables too, so their error entries are shipped as
            // well.
            if (onTableSynced is not null)
            {
                try { await onTableSynced(ct); }
                catch { /* log shipping is best-effort; never break the load loop */ }
            }
        }
        // The count of failed tables is the caller's only signal of partial failure, since
        // exceptions from single tables are swallowed here.
        return tablesFailed;
    }

    private async Task SyncOneAsync(TargetLoadPlan plan, int batchSize, CancellationToken ct)
    {
        var schema = _config.Target.SchemaName;
        var table = plan.TargetTableName;

        // Start clean: truncate, not delete — a failed earlier run might have left
        // junk, and idempotency means "rerun from scratch" = "same result"
        await _target.TruncateAsync(schema, table, ct);
        _log.Info(LogSource.Target, "Truncate " + table, "");

        var targetColNames = plan.TargetColumns.Select(c => c.Name).ToList();
        var targetGenerics = plan.TargetColumns.Select(c => c.Generic).ToList();
        long expectedRows = 0, totalRows = 0;
        var sourceCounts = new List<(string Src, long Count)>();

        // The truncate and every source's rows sit inside one bulk load, committed once after all
        // sources are read.
        await _target.BeginBulkLoadAsync(schema, table, ct);
        foreach (var src in plan.Sources)
        {
            ct.ThrowIfCancellationRequested();

            string srcLabel = $"{src.Db}.{src.Schema}.{src.Table}";
            // Each merged source maps its own columns onto the target's
            // merged column set.
            var (srcRows, read) = await LoadSourceAsync(plan, src, schema,
                targetColNames, targetGenerics, batchSize, ct);
            // expectedRows sums what the sources report holding, not what was read, so an
            // under-read also shows up as a mismatch against the target.
            expectedRows += srcRows; // source's own count — what the source table actually holds
            totalRows += read;
            sourceCounts.Add((srcLabel, srcRows));
            _log.Info(LogSource.Source, "Source row count " + table, $"{srcLabel}: {srcRows} row(s)");

            // A source whose read produced a different number of rows than
            // it holds is reported per source here, before the aggregate
            // target check below, so the log pinpoints which source came up
            // short.
            if (srcRows != read)
            {
                _log.Error(LogSource.Pipeline,
                    "Source under-read " + table,
                    $"{srcLabel}: source has {srcRows} row(s) but the read only produced {read} — " +
                    "pinpoints which source came up short, before the aggregate target check below.");
            }
        }
        await _target.CommitBulkLoadAsync(schema, table, ct);

        // 1:1 row-count sanity check — the core "this actually worked" signal
        long targetCount = await _target.CountRowsAsync(schema, table, ct);
        string mergeNote = plan.Merged
            ? " (" + string.Join(", ", sourceCounts.Select(s => $"{s.Src}={s.Count}")) + ")"
            : "";
        // Both an under-read and extra rows in the target are reported here; the run itself is not
        // failed by a mismatch.
        if (expectedRows != targetCount)
        {
            _log.Error(LogSource.Pipeline, "Row count mismatch " + table,
                $"source={expectedRows} target={targetCount}{mergeNote}");
        }
        else
        {
            _log.Info(LogSource.Pipeline, "Synced " + table,
                $"source={expectedRows} target={targetCount}{mergeNote}");
        }
    }

    private static bool HasLargeColumns(TargetLoadPlan plan)
    {
        // Check if any source has nvarchar(max), text, ntext, or varbinary(max) columns
        return plan.Sources.Any(s => s.Columns.Any(c =>
            c.SourceColumnType.Equals("nvarchar(max)", StringComparison.OrdinalIgnoreCase) ||
            c.SourceColumnType.Equals("varchar(max)", StringComparison.OrdinalIgnoreCase) ||
            c.SourceColumnType.Equals("text", StringComparison.OrdinalIgnoreCase) ||
            c.SourceColumnType.Equals("ntext", StringComparison.OrdinalIgnoreCase) ||
            c.SourceColumnType.Equals("image", StringComparison.OrdinalIgnoreCase) ||
            c.SourceColumnType.Equals("varbinary(max)", StringComparison.OrdinalIgnoreCase)));
    }

    private async Task<(long Total, long Read)> LoadSourceAsync(
        TargetLoadPlan plan,
        SourceLoad src,
        string schema,
        IReadOnlyList<string> targetColNames,
        IReadOnlyList<GenericType> targetGenerics,
        int batchSize,
        CancellationToken ct)
    {
        // Source query selects only the columns this source actually has —
        // source_db/source_schema (merge-table markers) and columns this
        // source lacks come from plan metadata, not from the query.
        var srcSelectCols = src.Columns.Select(c => c.SourceColumnName).ToList();
        var nameToIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keyed by target column name, case-insensitively; if two source columns map to the same
        // target name, the later one wins.
        for (int i = 0; i < src.Columns.Count; i++) nameToIdx[src.Columns[i].TargetColumnName] = i;

        // For each target column, find its source reader index.
        // -1 means column missing from source (fill with null).
        // -2 means synthetic merge-marker column (filled from SourceLoad).
        var map = new int[targetColNames.Count];
        for (int i = 0; i < targetColNames.Count; i++)
        {
            var name = targetColNames[i];
            // Marker columns are recognised only in merged plans; in a single-source plan a real
            // column named source_db is read from the source.
            if (plan.Merged && (name == "source_db" || name == "source_schema"))
            {
                map[i] = -2; // marker — value comes from SourceLoad
            }
            else
            {
                map[i] = nameToIdx.TryGetValue(name, out var idx) ? idx : -1;
            }
        }
        long rows = 0;
        var (sourceCount, reader) = await _source.OpenReaderWithCountAsync(src.Db, src.Schema, src.Table, srcSelectCols, src.OrderByColumns, ct);
        await using var disposeReader = reader;

        // Batches are replaced rather than cleared after each insert, so a list handed to the
        // target is never changed afterwards.
        var batch = new List<object?[]>(batchSize);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            var row = new object?[targetColNames.Count];
            for (int i = 0; i < targetColNames.Count; i++)
            {
                var srcIdx = map[i];
                if (srcIdx == -2)
                {
                    // Merged-table marker column: fill from SourceLoad
                    row[i] = targetColNames[i] == "source_db" ? src.Db : src.Schema;
                }
                else if (srcIdx < 0)
                {
                    row[i] = null;
                }
                else
                {
                    object? val = reader.IsDBNull(srcIdx) ? null : reader.GetValue(srcIdx);
                    // Cast so the value handed to the writer always matches
                    // the target's generic type for this column.
                    row[i] = ValueCaster.Cast(val, targetGenerics[i]);
                }
            }
            batch.Add(row);

            if (batch.Count >= batchSize)
            {
                await _target.BulkInsertAsync(schema, plan.TargetTableName, targetColNames, targetGenerics, batch, ct);
                // rows counts only rows already inserted, so a failure mid-source leaves a count
                // below the rows read.
                rows += batch.Count;
                _log.Info(LogSource.Target, "Insert batch " + plan.TargetTableName, $"{src.Db}.{src.Schema}.{src.Table} rows so far: {rows}");
                batch = new List<object?[]>(batchSize);
            }
        }

        // The final partial batch is flushed here; an empty source performs no insert at all.
        if (batch.Count > 0)
        {
            await _target.BulkInsertAsync(schema, plan.TargetTableName, targetColNames, targetGenerics, batch, ct);
            rows += batch.Count;
            _log.Info(LogSource.Target, "Insert batch " + plan.TargetTableName, $"{src.Db}.{src.Schema}.{src.Table} rows so far: {rows}");
        }
        // Both counts are returned: the caller compares the source's own
        // total against what came out of the read, so an under-read is
        // logged per source.
        return (sourceCount, rows);
    }
}
