namespace RalriDor.Core.Pipeline;

/// <summary>
/// Column names the satellite injects into every target table to support
/// multi-source consolidation. When two or more sources map to the
/// same target table, these columns let the operator filter / join by origin.
///
/// Both are <c>string</c>. <c>source_db</c> is the connection's configured
/// database; <c>source_schema</c> is the source table's own schema, preserved
/// per source so schemas never collide.
/// </summary>
public static class MergeColumns
{
    /// <summary>
    /// These names go into every target table, so a source column with the same name collides with
    /// them.
    /// </summary>
    public const string SourceDb = "source_db";
    public const string SourceSchema = "source_schema";
}
