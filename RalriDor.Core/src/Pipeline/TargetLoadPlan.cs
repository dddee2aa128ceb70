using RalriDor.Core.Models;

namespace RalriDor.Core.Pipeline;

/// <summary>What DataSyncer loads into one target table: its columns and the source tables that feed it.</summary>
public sealed class TargetLoadPlan
{
    public string TargetTableName { get; init; } = "";
    public IReadOnlyList<TargetColumn> TargetColumns { get; init; } = Array.Empty<TargetColumn>();
    /// <summary>True when several source tables are unioned into the table (source_db / source_schema markers).</summary>
    public bool Merged { get; init; }
    public IReadOnlyList<SourceLoad> Sources { get; init; } = Array.Empty<SourceLoad>();
}

public sealed class TargetColumn
{
    public string Name { get; init; } = "";
    public GenericType Generic { get; init; }
}

/// <summary>One source table feeding a plan, with its column mappings and read order.</summary>
public sealed class SourceLoad
{
    public string Db { get; init; } = "";
    public string Schema { get; init; } = "";
    public string Table { get; init; } = "";
    public IReadOnlyList<ColumnMapping> Columns { get; init; } = Array.Empty<ColumnMapping>();
    public IReadOnlyList<string> OrderByColumns { get; init; } = Array.Empty<string>();
}
