// Part of the SQL Server stand-in (see Program.cs): the T-SQL that SourceSqlServer sends,
// rewritten for PostgreSQL. Bracketed names become quoted names, COUNT_BIG becomes COUNT, and the
// catalog views read come from PostgreSQL's catalog with SQL Server's names and type names.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

internal static class TSql
{
    private static readonly Regex Bracketed = new(@"\[((?:[^\]]|\]\])*)\]");

    private const string SqlServerType =
        "CASE data_type WHEN 'integer' THEN 'int' WHEN 'bigint' THEN 'bigint' WHEN 'smallint' THEN 'smallint' " +
        "WHEN 'boolean' THEN 'bit' WHEN 'numeric' THEN 'decimal' WHEN 'double precision' THEN 'float' WHEN 'real' THEN 'real' " +
        "WHEN 'date' THEN 'date' WHEN 'time without time zone' THEN 'time' WHEN 'timestamp without time zone' THEN 'datetime2' " +
        "WHEN 'timestamp with time zone' THEN 'datetimeoffset' WHEN 'uuid' THEN 'uniqueidentifier' WHEN 'bytea' THEN 'varbinary' " +
        "ELSE 'nvarchar' END";

    private static readonly (string TSql, string Postgres)[] Catalog =
    {
        ("FROM sys.databases WHERE name = @name", "FROM pg_database WHERE NOT datistemplate AND datname = @name"),
        ("SELECT name FROM sys.databases ORDER BY name", "SELECT datname AS name FROM pg_database WHERE NOT datistemplate ORDER BY datname"),
        ("FROM INFORMATION_SCHEMA.TABLES", "FROM (SELECT * FROM information_schema.tables WHERE table_schema NOT IN ('pg_catalog', 'information_schema')) AS tables"),
        ("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS",
         $"SELECT column_name, {SqlServerType}, CASE WHEN data_type IN ('text', 'bytea', 'json', 'jsonb') THEN -1 ELSE character_maximum_length END FROM information_schema.columns"),
        ("COUNT_BIG(", "COUNT("),
    };

    public static string Translate(string sql)
    {
        foreach (var (tsql, postgres) in Catalog) sql = sql.Replace(tsql, postgres);
        return Bracketed.Replace(sql, m => "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"");
    }
}
