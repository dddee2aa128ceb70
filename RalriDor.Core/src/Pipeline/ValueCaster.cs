using System.Globalization;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// Turns a value read from a source into the CLR value that a target column of the given generic
/// type takes, so the targets' writers see one representation per type whatever the source driver
/// returned (e.g. an int for a Long column becomes a long; anything for a Varchar column, as after
/// a merge widened it, becomes its invariant text).
/// </summary>
public static class ValueCaster
{
    public static object? Cast(object? value, GenericType type)
    {
        if (value is null || value is DBNull) return null;
        var inv = CultureInfo.InvariantCulture;
        return type switch
        {
            GenericType.Bool => value is string s ? s == "1" || (s != "0" && bool.Parse(s)) : Convert.ToBoolean(value, inv),
            GenericType.Int => Convert.ToInt32(value, inv),
            GenericType.Long => Convert.ToInt64(value, inv),
            GenericType.Float => Convert.ToDouble(value, inv),
            GenericType.Decimal => Convert.ToDecimal(value, inv),
            GenericType.Date => ToDateTime(value).Date,
            GenericType.Time => value is TimeSpan t ? t : value is DateTime dt ? dt.TimeOfDay : TimeSpan.Parse(value.ToString()!, inv),
            GenericType.DateTime => ToDateTime(value),
            GenericType.DateTimeOffset => value is DateTimeOffset o ? o
                : value is DateTime { Kind: DateTimeKind.Local } local ? new DateTimeOffset(local)
                : new DateTimeOffset(DateTime.SpecifyKind(ToDateTime(value), DateTimeKind.Utc)),
            GenericType.Uuid => value is Guid g ? g : Guid.Parse(value.ToString()!),
            GenericType.Bytes => value is byte[] b ? b : Convert.FromBase64String(value.ToString()!),
            _ => ToText(value),
        };
    }

    private static DateTime ToDateTime(object value) => value switch
    {
        DateTime d => d,
        DateTimeOffset o => o.UtcDateTime,
        _ => DateTime.Parse(value.ToString()!, CultureInfo.InvariantCulture),
    };

    private static string ToText(object value) => value switch
    {
        string s => s,
        byte[] b => Convert.ToBase64String(b),
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
