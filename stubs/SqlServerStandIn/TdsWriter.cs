// Part of the SQL Server stand-in (see Program.cs): TDS token encoding.
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsWriter
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public void Byte(int b) => _buffer.WriteByte((byte)b);
    public void Bytes(byte[] b) => _buffer.Write(b);
    public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public void BigEndianUShort(int v) { Byte(v >> 8); Byte(v); }
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));

    /// <summary>B_VARCHAR: a character count byte, then UCS-2.</summary>
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>
    /// A partially length-prefixed value: total length, chunks, terminator; null has the null length. Each chunk's
    /// bytes end inside the packet where they start (TdsSession cuts the message at fixed offsets), as SqlClient reads them.
    /// </summary>
    public void Plp(byte[]? data)
    {
        if (data is null) { Long(-1); return; }
        Long(data.Length);
        for (var at = 0; at < data.Length;)
        {
            var size = Math.Min(data.Length - at, TdsSession.PacketData - (int)((_buffer.Length + 4) % TdsSession.PacketData));
            Int(size); _buffer.Write(data, at, size);
            at += size;
        }
        Int(0);
    }

    public void Done(byte token, ushort status, long rowCount)
    {
        Byte(token); UShort(status); UShort(0xC1); Long(rowCount);
    }

    public void Error(int number, byte severity, string message)
    {
        var server = "standin";
        Byte(0xAA);
        UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        Int(number); Byte(1); Byte(severity);
        UShort(message.Length); Bytes(Encoding.Unicode.GetBytes(message));
        BVarChar(server); BVarChar(""); Int(1);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(0xE3); UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
        Byte(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void EnvChangeCollation()
    {
        Byte(0xE3); UShort(1 + 1 + Collation.Length + 1);
        Byte(7); Byte(Collation.Length); Bytes(Collation); Byte(0);
    }

    public void LoginAck()
    {
        const string program = "SQL Server stand-in";
        Byte(0xAD); UShort(1 + 4 + 1 + program.Length * 2 + 4);
        Byte(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(program); Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
    }

    public void ColumnMetadata(IReadOnlyList<TdsColumn> columns)
    {
        Byte(0x81); UShort(columns.Count);
        foreach (var c in columns)
        {
            Int(0); UShort(0x0001);
            c.WriteTypeInfo(this);
            BVarChar(c.Name);
        }
    }
}
