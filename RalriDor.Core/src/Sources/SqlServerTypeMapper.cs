using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Sources;

/// <summary>
/// Maps SQL Server native type names (case-insensitive) to canonical <see cref="GenericType"/>.
///
/// Mapping decisions:
/// - bit → Bool (SQL Server native boolean type)
/// - int/tinyint/smallint → Int
/// - bigint → Long
/// - real/float → Float
/// - decimal/numeric/money/smallmoney → Decimal
/// - date → Date; time → Time
/// - datetime/datetime2/smalldatetime → DateTime
/// - datetimeoffset → DateTimeOffset (preserves UTC offset)
/// - uniqueidentifier → Uuid
/// - binary/image/rowversion/timestamp/varbinary → Bytes
/// - varchar/nvarchar/char/nchar/text/ntext/xml → Varchar (nvarchar treated as Varchar)
/// - Everything else → Varchar (safe lowest_common_denominator fallback)
/// </summary>
public sealed class SqlServerTypeMapper : ISourceTypeMapper
{
    /// <summary>
    /// Convert a SQL Server native type name to its canonical <see cref="GenericType"/> equivalent.
    /// The input is lowercased before matching.
    /// </summary>
    public GenericType ToGeneric(string nativeType)
    {
        // Invariant lowering keeps matching independent of the current culture, so a name such as
        // "INT" still becomes "int" under a Turkish culture. A null name throws here rather than
        // falling back to Varchar.
        var normalized = nativeType.ToLowerInvariant();

        // Arms match whole names only, so a name carrying length or precision, such as
        // "decimal(18,2)", falls through to Varchar. "timestamp" maps to Bytes because in SQL
        // Server it is the row-version type, not a date.
        return normalized switch
        {
            "bit"                                                              => GenericType.Bool,
            "int" or "tinyint" or "smallint"                                   => GenericType.Int,
            "bigint"                                                           => GenericType.Long,
            "real" or "float"                                                  => GenericType.Float,
            "decimal" or "numeric" or "money" or "smallmoney"                  => GenericType.Decimal,
            "date"                                                             => GenericType.Date,
            "time"                                                             => GenericType.Time,
            "datetime" or "datetime2" or "smalldatetime"                       => GenericType.DateTime,
            "datetimeoffset"                                                   => GenericType.DateTimeOffset,
            "uniqueidentifier"                                                 => GenericType.Uuid,
            "binary" or "image" or "rowversion" or "varbinary" or "timestamp"  => GenericType.Bytes,
            "xml"                                                              => GenericType.Varchar,
            _                                                                  => GenericType.Varchar
        };
    }
}
