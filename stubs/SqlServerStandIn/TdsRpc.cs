// Part of the SQL Server stand-in (see Program.cs): decoding the sp_executesql RPC that
// parameterized SqlCommands send.
using System.Text;

namespace SqlServerStandIn;

internal static class TdsRpc
{
    private const ushort SpExecuteSql = 10;

    public static (string Sql, List<(string Name, object? Value)> Parameters) ParseExecuteSql(byte[] m, int at)
    {
        var nameLength = BitConverter.ToUInt16(m, at);
        at += 2;
        // Only sp_executesql, sent by its procedure id, is accepted; SQL Server also runs RPCs
        // that name a procedure or use other ids.
        if (nameLength != 0xFFFF || BitConverter.ToUInt16(m, at) != SpExecuteSql)
            throw new IOException("Only sp_executesql RPCs are supported");
        at += 2 + 2; // proc id, option flags

        var values = new List<(string Name, object? Value)>();
        while (at < m.Length)
        {
            var nameChars = m[at++];
            var name = Encoding.Unicode.GetString(m, at, nameChars * 2);
            at += nameChars * 2 + 1; // name, status flags
            values.Add((name, ReadValue(m, ref at)));
        }
        // sp_executesql's own parameters: the statement and the declarations; the rest are the values.
        var parameters = values.Skip(2).ToList();
        return ((string)values[0].Value!, parameters);
    }

    private static object? ReadValue(byte[] m, ref int at)
    {
        var type = m[at++];
        switch (type)
        {
            case 0xE7: // NVARCHAR
            case 0xA7: // VARCHAR
            {
                var maxLength = BitConverter.ToUInt16(m, at);
                at += 2 + 5; // max length, collation
                var bytes = maxLength == 0xFFFF ? ReadPlp(m, ref at) : ReadUShortLength(m, ref at);
                return bytes is null ? null : type == 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }
            case 0x26: // INTN
            {
                at++; // max length
                var length = m[at++];
                var value = length switch { 0 => (object?)null, 1 => m[at], 2 => BitConverter.ToInt16(m, at), 4 => BitConverter.ToInt32(m, at), _ => BitConverter.ToInt64(m, at) };
                at += length;
                return value;
            }
            case 0x68: // BITN
            {
                at++;
                var length = m[at++];
                var value = length == 0 ? (object?)null : m[at] != 0;
                at += length;
                return value;
            }
            // Only nvarchar, varchar, int and bit parameters are decoded, varchar as Latin-1
            // whatever the collation; any other type ends the session, where SQL Server would
            // accept it.
            default:
                throw new IOException($"Unsupported RPC parameter type 0x{type:X2}");
        }
    }

    private static byte[]? ReadUShortLength(byte[] m, ref int at)
    {
        var length = BitConverter.ToUInt16(m, at);
        at += 2;
        if (length == 0xFFFF) return null;
        var bytes = m[at..(at + length)];
        at += length;
        return bytes;
    }

    private static byte[]? ReadPlp(byte[] m, ref int at)
    {
        var total = BitConverter.ToUInt64(m, at);
        at += 8;
        if (total == ulong.MaxValue) return null;
        var data = new MemoryStream();
        while (true)
        {
            var chunk = BitConverter.ToInt32(m, at);
            at += 4;
            if (chunk == 0) return data.ToArray();
            data.Write(m, at, chunk);
            at += chunk;
        }
    }
}
