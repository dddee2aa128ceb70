using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Sources;

/// <summary>
/// Maps the type names that ODBC drivers report (SQLColumns TYPE_NAME) to generic types. Drivers
/// use their database's own spellings, so names are matched by family: PostgreSQL's int4 /
/// timestamptz / bytea as well as SQL Server's int / datetime2 / varbinary. Unlike
/// SqlServerTypeMapper, "timestamp" is a date-time here, as it is everywhere but SQL Server.
/// </summary>
public sealed class OdbcTypeMapper : ISourceTypeMapper
{
    public GenericType ToGeneric(string nativeType)
    {
        var n = nativeType.ToLowerInvariant().Trim();
        var paren = n.IndexOf('(');
        if (paren > 0) n = n[..paren].Trim();
        return n switch
        {
            "bool" or "boolean" or "bit" => GenericType.Bool,
            "int2" or "int4" or "int" or "integer" or "smallint" or "tinyint" or "serial" or "mediumint" => GenericType.Int,
            "int8" or "bigint" or "bigserial" => GenericType.Long,
            "float4" or "float8" or "real" or "float" or "double" or "double precision" => GenericType.Float,
            "numeric" or "decimal" or "money" or "smallmoney" or "number" => GenericType.Decimal,
            "date" => GenericType.Date,
            "time" or "timetz" or "time without time zone" => GenericType.Time,
            "timestamp" or "datetime" or "datetime2" or "smalldatetime" or "timestamp without time zone" => GenericType.DateTime,
            "timestamptz" or "datetimeoffset" or "timestamp with time zone" => GenericType.DateTimeOffset,
            "uuid" or "uniqueidentifier" => GenericType.Uuid,
            "bytea" or "binary" or "varbinary" or "image" or "blob" or "longblob" => GenericType.Bytes,
            "json" or "jsonb" => GenericType.Json,
            _ => GenericType.Varchar,
        };
    }
}
