namespace RalriDor.Core.Pipeline;

/// <summary>A source table's or view's columns and primary key, as the source reports them.</summary>
public sealed class TableSchema
{
    public List<ColumnSchema> Columns { get; } = new();

    /// <summary>Primary-key column names in key order; empty for views and keyless tables.</summary>
    public List<string> PrimaryKeyColumns { get; } = new();
}

/// <summary>
/// One source column. DataType is the source's own type name as its type mapper reads it, e.g.
/// <c>int</c> or <c>nvarchar(max)</c>.
/// </summary>
public sealed record ColumnSchema(string Name, string DataType);

/// <summary>Finds the column that identifies a view's rows: the one literally named "id".</summary>
public static class ViewIdColumn
{
    public static ColumnSchema? Find(IEnumerable<ColumnSchema> columns) =>
        columns.FirstOrDefault(c => string.Equals(c.Name, "id", StringComparison.OrdinalIgnoreCase));
}
