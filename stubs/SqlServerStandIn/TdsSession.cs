// Part of the SQL Server stand-in (see Program.cs): one client connection speaking TDS 7.4.
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

internal sealed class TdsSession : IAsyncDisposable
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    private const int PacketSize = 4096;
    /// <summary>Message bytes in each packet after its 8-byte header: SendAsync cuts a message at these offsets.</summary>
    internal const int PacketData = PacketSize - 8;

    private readonly Stream _stream;
    private NpgsqlConnection? _pg;

    public TdsSession(Stream stream) => _stream = stream;

    public async Task RunAsync()
    {
        while (true)
        {
            var (type, message) = await ReadMessageAsync();
            switch (type)
            {
                case PreLogin:
                    await SendAsync(PreLoginResponse());
                    break;
                case Login7:
                    if (!await LoginAsync(message)) return;
                    break;
                case SqlBatch:
                    var headers = AllHeadersLength(message);
                    await SendAsync(await ExecuteAsync(Encoding.Unicode.GetString(message, headers, message.Length - headers),
                        new List<(string, object?)>(), rpc: false));
                    break;
                case Rpc:
                    var (sql, parameters) = TdsRpc.ParseExecuteSql(message, AllHeadersLength(message));
                    await SendAsync(await ExecuteAsync(sql, parameters, rpc: true));
                    break;
                case Attention:
                    var done = new TdsWriter();
                    // Attention gets an immediate DONE with its attention flag; since messages are
                    // handled one at a time, nothing is cancelled, unlike SQL Server, which stops
                    // the running request.
                    done.Done(0xFD, 0x0020, 0);
                    await SendAsync(done);
                    break;
                default:
                    // Other packet types, such as transaction manager requests, throw here and
                    // close the connection, where SQL Server would handle them.
                    throw new IOException($"Unsupported TDS packet type {type}");
            }
        }
    }

    /// <summary>Batches and RPCs start with ALL_HEADERS, whose first DWORD is its own total length.</summary>
    private static int AllHeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

    private async Task<(byte Type, byte[] Message)> ReadMessageAsync()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type;
        do
        {
            await _stream.ReadExactlyAsync(header);
            type = header[0];
            var length = (header[2] << 8) | header[3];
            var chunk = new byte[length - 8];
            await _stream.ReadExactlyAsync(chunk);
            body.Write(chunk);
        } while ((header[1] & 0x01) == 0);
        return (type, body.ToArray());
    }

    private async Task SendAsync(TdsWriter response)
    {
        var data = response.ToArray();
        var offset = 0;
        byte packetId = 1;
        do
        {
            var size = Math.Min(PacketData, data.Length - offset);
            var last = offset + size >= data.Length;
            var packet = new byte[size + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[6] = packetId++;
            Buffer.BlockCopy(data, offset, packet, 8, size);
            await _stream.WriteAsync(packet);
            offset += size;
        } while (offset < data.Length);
        await _stream.FlushAsync();
    }

    private static TdsWriter PreLoginResponse()
    {
        // VERSION, ENCRYPTION (not supported: the session stays in plain TDS), INSTOPT, THREADID, MARS.
        var options = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }),
        };
        var w = new TdsWriter();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.Byte(token); w.BigEndianUShort(offset); w.BigEndianUShort(data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        return w;
    }

    private async Task<bool> LoginAsync(byte[] login)
    {
        string Field(int at)
        {
            var offset = BitConverter.ToUInt16(login, at);
            var chars = BitConverter.ToUInt16(login, at + 2);
            return Encoding.Unicode.GetString(login, offset, chars * 2);
        }
        var user = Field(40);
        var passwordBytes = new byte[BitConverter.ToUInt16(login, 46) * 2];
        Buffer.BlockCopy(login, BitConverter.ToUInt16(login, 44), passwordBytes, 0, passwordBytes.Length);
        for (var i = 0; i < passwordBytes.Length; i++)
        {
            var b = passwordBytes[i] ^ 0xA5;
            passwordBytes[i] = (byte)((b >> 4) | ((b & 0x0F) << 4));
        }
        var database = Field(68);
        if (database.Length == 0) database = "postgres";

        var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PG") ?? "Host=127.0.0.1;Port=5432")
        {
            Username = user,
            Password = Encoding.Unicode.GetString(passwordBytes),
            Database = database,
        };
        var response = new TdsWriter();
        try
        {
            _pg = new NpgsqlConnection(builder.ConnectionString);
            await _pg.OpenAsync();
        }
        catch (Exception ex)
        {
            var message = ex is PostgresException { SqlState: "3D000" }
                ? $"Cannot open database \"{database}\" requested by the login. The login failed. Login failed for user '{user}'."
                : $"Login failed for user '{user}'.";
            response.Error(18456, 14, message);
            response.Done(0xFD, 0x0002, 0);
            await SendAsync(response);
            return false;
        }
        response.EnvChange(1, database, "master");
        response.EnvChangeCollation();
        response.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        response.LoginAck();
        response.Done(0xFD, 0x0000, 0);
        await SendAsync(response);
        return true;
    }

    private async Task<TdsWriter> ExecuteAsync(string sql, List<(string Name, object? Value)> parameters, bool rpc)
    {
        var w = new TdsWriter();
        try
        {
            await using var cmd = new NpgsqlCommand(TSql.Translate(sql), _pg);
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name.TrimStart('@'), value ?? DBNull.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            long rows = 0;
            if (reader.FieldCount > 0)
            {
                var columns = TdsColumn.Describe(reader);
                w.ColumnMetadata(columns);
                while (await reader.ReadAsync())
                {
                    w.Byte(0xD1);
                    for (var i = 0; i < columns.Count; i++) columns[i].WriteValue(w, reader.IsDBNull(i) ? null : reader.GetValue(i));
                    rows++;
                }
            }
            else
            {
                rows = reader.RecordsAffected;
            }
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x0010 | (rpc ? 0x0001 : 0)), rows);
        }
        catch (PostgresException ex)
        {
            // Every PostgreSQL error goes out as error 50000, severity 16, with PostgreSQL's
            // message text, not the number and state SQL Server would raise.
            w.Error(50000, 16, ex.MessageText);
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x0002 | (rpc ? 0x0001 : 0)), 0);
        }
        if (rpc)
        {
            w.Byte(0x79); w.Int(0);
            w.Done(0xFE, 0x0000, 0);
        }
        return w;
    }

    public async ValueTask DisposeAsync()
    {
        if (_pg != null) await _pg.DisposeAsync();
    }
}
