/*
 * Translates between the pipeline's generic column types and BigQuery type names, in both
 * directions. ToNative picks one fixed BigQuery name for each generic type, and ToGeneric parses a
 * BigQuery type string back. The two are not exact inverses: Int and Long both become INT64, which
 * reads back as Long, and Uuid becomes STRING, which reads back as Varchar.
 */
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Targets;

/// <summary>
/// Maps generic satellite type codes to BigQuery's type system.
/// </summary>
public sealed class BigQueryTypeMapper : ITargetTypeMapper
{
    /// <summary>
    /// Any generic value not listed falls back to STRING.
    /// </summary>
    public string ToNative(GenericType generic) => generic switch {
        GenericType.Bool           => "BOOL",
        GenericType.Int            => "INT64",
        GenericType.Long           => "INT64",
        GenericType.Float          => "FLOAT64",
        GenericType.Decimal        => "NUMERIC",
        GenericType.Date           => "DATE",
        GenericType.Time           => "TIME",
        GenericType.DateTime       => "DATETIME",
        GenericType.DateTimeOffset => "TIMESTAMP",
        GenericType.Uuid           => "STRING",
        GenericType.Bytes          => "BYTES",
        GenericType.Json           => "JSON",
        GenericType.Varchar        => "STRING",
        _                          => "STRING"
    };

    public GenericType ToGeneric(string nativeType)
    {
        // Case and surrounding spaces are ignored, so " int64 " matches INT64.
        var normalized = nativeType.ToUpperInvariant().Trim();
        var paren = normalized.IndexOf('(');
        // Type parameters are cut off, so "numeric(10, 2)" becomes "NUMERIC" and maps to Decimal.
        if (paren > 0) normalized = normalized[..paren].Trim();

        // Any name not listed, STRING included, maps to Varchar.
        return normalized switch {
            "BOOL" or "BOOLEAN"           => GenericType.Bool,
            "INTEGER" or "TINYINT" or "BYTEINT"
                 or "INT64" or "INT"
                 or "SMALLINT"            => GenericType.Long,
            "FLOAT64" or "FLOAT"          => GenericType.Float,
            "NUMERIC" or "BIGNUMERIC"     => GenericType.Decimal,
            "DATE"                        => GenericType.Date,
            "TIME"                        => GenericType.Time,
            "DATETIME"                    => GenericType.DateTime,
            "TIMESTAMP"                   => GenericType.DateTimeOffset,
            "BYTES"                       => GenericType.Bytes,
            "JSON"                        => GenericType.Json,
            _                             => GenericType.Varchar
        };
    }
}
