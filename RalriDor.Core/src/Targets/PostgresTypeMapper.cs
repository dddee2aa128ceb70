/*
 * Translates between the pipeline's GenericType values and PostgreSQL type names in both
 * directions. ToNative picks one canonical spelling per type, and ToGeneric accepts that spelling
 * plus common aliases and type modifiers. Anything it does not recognise falls back to text on the
 * way out and to Varchar on the way back, so the two directions meet on that pair.
 */
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Targets;

/// <summary>
/// Maps generic types to PostgreSQL types, spelled as information_schema.columns.data_type reports
/// them, so that TargetPostgres.GetColumnsAsync reads back exactly what was created.
/// </summary>
public sealed class PostgresTypeMapper : ITargetTypeMapper
{
    /// <summary>
    /// Float gives "double precision", which ToGeneric maps straight back to Float. Every value not
    /// listed, Varchar included, becomes text, which reads back as Varchar.
    /// </summary>
    public string ToNative(GenericType generic) => generic switch
    {
        GenericType.Bool           => "boolean",
        GenericType.Int            => "integer",
        GenericType.Long           => "bigint",
        GenericType.Float          => "double precision",
        GenericType.Decimal        => "numeric",
        GenericType.Date           => "date",
        GenericType.Time           => "time without time zone",
        GenericType.DateTime       => "timestamp without time zone",
        GenericType.DateTimeOffset => "timestamp with time zone",
        GenericType.Uuid           => "uuid",
        GenericType.Bytes          => "bytea",
        GenericType.Json           => "jsonb",
        _                          => "text",
    };

    /// <summary>
    /// Narrower types also widen here: smallint reads as Int and real as Float. A column created
    /// elsewhere as smallint therefore comes back as Int, and ToNative would give integer for it.
    /// </summary>
    public GenericType ToGeneric(string nativeType)
    {
        // Case and surrounding spaces are ignored. A null nativeType throws at this call.
        var normalized = nativeType.ToLowerInvariant().Trim();
        var paren = normalized.IndexOf('(');
        // Type modifiers are cut off: "NUMERIC(18, 2)" becomes "numeric" and maps to Decimal, and
        // "character varying(255)" becomes "character varying" and falls to Varchar. A string that
        // starts with "(" has paren 0, so it stays whole.
        if (paren > 0) normalized = normalized[..paren].Trim();
        return normalized switch
        {
            "boolean" or "bool"                                       => GenericType.Bool,
            "integer" or "int" or "int4" or "smallint" or "int2"      => GenericType.Int,
            "bigint" or "int8"                                        => GenericType.Long,
            "double precision" or "float8" or "real" or "float4"      => GenericType.Float,
            "numeric" or "decimal"                                    => GenericType.Decimal,
            "date"                                                    => GenericType.Date,
            "time" or "time without time zone"                        => GenericType.Time,
            "timestamp" or "timestamp without time zone"              => GenericType.DateTime,
            "timestamptz" or "timestamp with time zone"               => GenericType.DateTimeOffset,
            "uuid"                                                    => GenericType.Uuid,
            "bytea"                                                   => GenericType.Bytes,
            "json" or "jsonb"                                         => GenericType.Json,
            _                                                         => GenericType.Varchar,
        };
    }
}
