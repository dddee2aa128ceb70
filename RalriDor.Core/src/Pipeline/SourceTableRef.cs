namespace RalriDor.Core.Pipeline;

/// <summary>
/// Reference to a table or view in the source DB. Cross-DB identification matters for
/// multi-DB sources where the same bare table name can exist under multiple databases.
///
/// Fields:
///   Db        — source database name.
///   Schema    — source schema/prefix (e.g. "dbo").
///   Table     — display name without schema/db prefix.
///   IsView    — true for views, false for tables.
/// </summary>
public readonly record struct SourceTableRef(string Db, string Schema, string Table, bool IsView = false);
