// Part of the SQL Server stand-in (see Program.cs): PostgreSQL result columns as TDS types.
using System.Numerics;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

internal enum TdsKind { Int, Bit, Decimal, Float, Date, Time, DateTime2, DateTimeOffset, Guid, NVarChar, VarBinary }

internal sealed record TdsColumn(string Name, TdsKind Kind, byte Length = 0, byte Precision = 0, byte Scale = 0)
{
    /// <summary>
    /// Time, datetime2 and datetimeoffset columns are always described with scale 7, whatever
    /// precision the PostgreSQL column has, whereas SQL Server reports each column's declared
    /// scale.
    /// </summary>
    private const byte TimeScale = 7;

    public static List<TdsColumn> Describe(NpgsqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        return schema.Select((c, i) =>
        {
            var type = reader.GetFieldType(i);
            var pgType = reader.GetDataTypeName(i);
            var name = c.ColumnName;
            if (type == typeof(int)) return new TdsColumn(name, TdsKind.Int, 4);
            if (type == typeof(long)) return new TdsColumn(name, TdsKind.Int, 8);
            if (type == typeof(short)) return new TdsColumn(name, TdsKind.Int, 2);
            if (type == typeof(bool)) return new TdsColumn(name, TdsKind.Bit, 1);
            if (type == typeof(double)) return new TdsColumn(name, TdsKind.Float, 8);
            if (type == typeof(float)) return new TdsColumn(name, TdsKind.Float, 4);
            if (type == typeof(Guid)) return new TdsColumn(name, TdsKind.Guid, 16);
            if (type == typeof(byte[])) return new TdsColumn(name, TdsKind.VarBinary);
            if (type == typeof(TimeSpan)) return new TdsColumn(name, TdsKind.Time);
            if (type == typeof(decimal))
            {
                var precision = (byte)(c.NumericPrecision ?? 38);
                return new TdsColumn(name, TdsKind.Decimal, (byte)(precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17),
                    precision, (byte)(c.NumericScale ?? 10));
            }
            if (type == typeof(DateTime))
                return new TdsColumn(name, pgType == "date" ? TdsKind.Date : pgType.StartsWith("timestamp with") ? TdsKind.DateTimeOffset : TdsKind.DateTime2);
            // Any type not matched above, such as text, json or arrays, goes out as nvarchar(max)
            // holding the value's invariant-culture string.
            return new TdsColumn(name, TdsKind.NVarChar);
        }).ToList();
    }

    public void WriteTypeInfo(TdsWriter w)
    {
        switch (Kind)
        {
            case TdsKind.Int: w.Byte(0x26); w.Byte(Length); break;
            case TdsKind.Bit: w.Byte(0x68); w.Byte(1); break;
            case TdsKind.Decimal: w.Byte(0x6A); w.Byte(Length); w.Byte(Precision); w.Byte(Scale); break;
            case TdsKind.Float: w.Byte(0x6D); w.Byte(Length); break;
            case TdsKind.Date: w.Byte(0x28); break;
            case TdsKind.Time: w.Byte(0x29); w.Byte(TimeScale); break;
            case TdsKind.DateTime2: w.Byte(0x2A); w.Byte(TimeScale); break;
            case TdsKind.DateTimeOffset: w.Byte(0x2B); w.Byte(TimeScale); break;
            case TdsKind.Guid: w.Byte(0x24); w.Byte(16); break;
            case TdsKind.VarBinary: w.Byte(0xA5); w.UShort(0xFFFF); break;
            default: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(TdsWriter.Collation); break;
        }
    }

    public void WriteValue(TdsWriter w, object? value)
    {
        if (value is null && Kind is not (TdsKind.NVarChar or TdsKind.VarBinary)) { w.Byte(0); return; }
        switch (Kind)
        {
            case TdsKind.Int:
                w.Byte(Length);
                var n = Convert.ToInt64(value);
                w.Bytes(BitConverter.GetBytes(n)[..Length]);
                break;
            case TdsKind.Bit: w.Byte(1); w.Byte((bool)value! ? 1 : 0); break;
            case TdsKind.Float:
                w.Byte(Length);
                w.Bytes(Length == 8 ? BitConverter.GetBytes(Convert.ToDouble(value)) : BitConverter.GetBytes(Convert.ToSingle(value)));
                break;
            case TdsKind.Decimal:
                var unscaled = new BigInteger(Math.Round((decimal)value!, Scale) * (decimal)Math.Pow(10, Scale));
                var magnitude = new byte[Length - 1];
                var raw = BigInteger.Abs(unscaled).ToByteArray(isUnsigned: true);
                Buffer.BlockCopy(raw, 0, magnitude, 0, Math.Min(raw.Length, magnitude.Length));
                w.Byte(Length); w.Byte(unscaled.Sign < 0 ? 0 : 1); w.Bytes(magnitude);
                break;
            case TdsKind.Date: w.Byte(3); Date(w, (DateTime)value!); break;
            case TdsKind.Time: w.Byte(5); Time(w, ((TimeSpan)value!).Ticks); break;
            case TdsKind.DateTime2:
                var local = (DateTime)value!;
                w.Byte(8); Time(w, local.TimeOfDay.Ticks); Date(w, local);
                break;
            case TdsKind.DateTimeOffset:
                var utc = ((DateTime)value!).ToUniversalTime();
                // The value is sent as UTC with a zero offset, so the offset a SQL Server
                // datetimeoffset column would carry back is always lost here.
                w.Byte(10); Time(w, utc.TimeOfDay.Ticks); Date(w, utc); w.UShort(0);
                break;
            case TdsKind.Guid: w.Byte(16); w.Bytes(((Guid)value!).ToByteArray()); break;
            case TdsKind.VarBinary: w.Plp((byte[]?)value); break;
            default:
                w.Plp(value is null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!));
                break;
        }
    }

    private static void Date(TdsWriter w, DateTime d) => w.Bytes(BitConverter.GetBytes(d.Date.Ticks / TimeSpan.TicksPerDay)[..3]);

    private static void Time(TdsWriter w, long ticks) => w.Bytes(BitConverter.GetBytes(ticks)[..5]);
}
