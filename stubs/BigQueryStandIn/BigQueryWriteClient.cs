// Stand-in for Google.Cloud.BigQuery.Storage.V1 in this project's build (see the README): not
// Google's code. The AppendRows stream decodes each serialized row with the writer schema of the
// stream's first append and inserts it into the PostgreSQL table behind the stream name.
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Google.Api.Gax.Grpc;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.BigQuery.StandIn;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Grpc.Core;
using Npgsql;

namespace Google.Cloud.BigQuery.Storage.V1;

public sealed class ProtoSchema
{
    public DescriptorProto? ProtoDescriptor { get; set; }
}

public sealed class ProtoRows
{
    public RepeatedField<ByteString> SerializedRows { get; } = new();
}

public sealed class AppendRowsRequest
{
    public string WriteStream { get; set; } = "";
    public Types.ProtoData? ProtoRows { get; set; }

    public static class Types
    {
        public sealed class ProtoData
        {
            public ProtoSchema? WriterSchema { get; set; }
            public ProtoRows? Rows { get; set; }
        }
    }
}

public sealed class RowError
{
    public long Index { get; set; }
    public string Message { get; set; } = "";
}

public sealed class AppendRowsResponse
{
    public Google.Rpc.Status? Error { get; set; }
    public List<RowError> RowErrors { get; } = new();
}

public sealed class BigQueryWriteClientBuilder
{
    public GoogleCredential? Credential { get; set; }

    public BigQueryWriteClient Build() =>
        new(Credential ?? throw new InvalidOperationException("No credential set for the BigQuery write client"));
}

public class BigQueryWriteClient
{
    /// <summary>
    /// The credential is ignored, whereas the real client uses it to authenticate its gRPC channel.
    /// </summary>
    internal BigQueryWriteClient(GoogleCredential credential) { }

    public AppendRowsStream AppendRows() => new();

    /// <summary>One AppendRows call: each written request is handled at once and answered on the response stream.</summary>
    public sealed class AppendRowsStream : BidirectionalStreamingBase<AppendRowsRequest, AppendRowsResponse>, IClientStreamWriter<AppendRowsRequest>
    {
        private readonly Channel<AppendRowsResponse> _responses = Channel.CreateUnbounded<AppendRowsResponse>();
        private readonly ChannelResponseReader _reader;
        private NpgsqlConnection? _conn;
        private string _table = "";
        private DescriptorProto? _schema;

        internal AppendRowsStream()
        {
            _reader = new ChannelResponseReader(_responses.Reader);
            // The call status is always DefaultSuccess and the trailers are always empty, unlike a
            // real gRPC call, which reports the server's status and trailers.
            GrpcCall = new AsyncDuplexStreamingCall<AppendRowsRequest, AppendRowsResponse>(
                this, _reader, Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => new Metadata(),
                () => _conn?.Dispose());
        }

        public override AsyncDuplexStreamingCall<AppendRowsRequest, AppendRowsResponse> GrpcCall { get; }

        public WriteOptions? WriteOptions { get; set; }

        public override Task WriteAsync(AppendRowsRequest message) => ((IClientStreamWriter<AppendRowsRequest>)this).WriteAsync(message);

        public override Task WriteCompleteAsync() => CompleteAsync();

        public Task CompleteAsync()
        {
            _responses.Writer.TryComplete();
            return Task.CompletedTask;
        }

        async Task IAsyncStreamWriter<AppendRowsRequest>.WriteAsync(AppendRowsRequest message) =>
            await _responses.Writer.WriteAsync(await AppendAsync(message));

        private async Task<AppendRowsResponse> AppendAsync(AppendRowsRequest request)
        {
            var response = new AppendRowsResponse();
            try
            {
                if (_conn is null) await OpenAsync(request);
            }
            catch (Exception ex)
            {
                response.Error = new Google.Rpc.Status { Code = (int)StatusCode.NotFound, Message = ex.Message };
                return response;
            }

            using var tx = _conn!.BeginTransaction();
            var rows = request.ProtoRows?.Rows?.SerializedRows ?? new RepeatedField<ByteString>();
            for (var i = 0; i < rows.Count; i++)
            {
                try
                {
                    await using var insert = new NpgsqlCommand(Warehouse.InsertJsonRow(_table), _conn, tx);
                    insert.Parameters.Add(new NpgsqlParameter { Value = Decode(rows[i]).ToJsonString() });
                    await insert.ExecuteNonQueryAsync();
                }
                catch (Exception ex) when (ex is PostgresException or InvalidProtocolBufferException or InvalidOperationException)
                {
                    tx.Rollback();
                    response.RowErrors.Add(new RowError { Index = i, Message = ex.Message });
                    return response;
                }
            }
            tx.Commit();
            return response;
        }

        /// <summary>Opens the table behind projects/{p}/datasets/{d}/tables/{t}/_default with the writer schema of this first append.</summary>
        private async Task OpenAsync(AppendRowsRequest request)
        {
            var parts = request.WriteStream.Split('/');
            // Only the project, dataset and table segments are read, so any stream id, not only
            // _default, writes straight into the table. In the real API, pending and buffered
            // streams hold rows until they are committed or flushed.
            if (parts.Length < 6 || parts[0] != "projects" || parts[2] != "datasets" || parts[4] != "tables")
                throw new InvalidOperationException($"Invalid write stream name '{request.WriteStream}'");
            _schema = request.ProtoRows?.WriterSchema?.ProtoDescriptor
                      ?? throw new InvalidOperationException("The first append of a stream must carry the writer schema");
            _table = Warehouse.Qualify(parts[3], parts[5]);
            var conn = await Warehouse.OpenAsync(parts[1], CancellationToken.None);
            var columns = await Warehouse.ColumnsAsync(conn, _table, CancellationToken.None);
            if (columns is null)
            {
                await conn.DisposeAsync();
                throw new InvalidOperationException($"Requested entity was not found: table {parts[3]}.{parts[5]}");
            }
            var unknown = _schema.Field.FirstOrDefault(f => columns.All(c => c.Name != f.Name));
            if (unknown is not null)
            {
                await conn.DisposeAsync();
                throw new InvalidOperationException($"Input schema has a field '{unknown.Name}' that the table {parts[3]}.{parts[5]} does not have");
            }
            _conn = conn;
        }

        /// <summary>Decodes one serialized row into a JSON object keyed by column name.</summary>
        private JsonObject Decode(ByteString row)
        {
            var fields = _schema!.Field.ToDictionary(f => f.Number);
            var result = new JsonObject();
            var input = new CodedInputStream(row.ToByteArray());
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if (!fields.TryGetValue(WireFormat.GetTagFieldNumber(tag), out var field))
                    throw new InvalidOperationException($"Row has field number {WireFormat.GetTagFieldNumber(tag)} that the writer schema lacks");
                // Only bool, int64, double, bytes and string fields are decoded, and any other
                // proto type fails the row. The real Storage Write API also accepts types such as
                // int32, float and nested messages.
                result[field.Name] = field.Type switch
                {
                    FieldDescriptorProto.Types.Type.Bool => JsonValue.Create(input.ReadBool()),
                    FieldDescriptorProto.Types.Type.Int64 => JsonValue.Create(input.ReadInt64()),
                    FieldDescriptorProto.Types.Type.Double => JsonValue.Create(input.ReadDouble()),
                    FieldDescriptorProto.Types.Type.Bytes => JsonValue.Create("\\x" + BitConverter.ToString(input.ReadBytes().ToByteArray()).Replace("-", "")),
                    FieldDescriptorProto.Types.Type.String => JsonValue.Create(input.ReadString()),
                    _ => throw new InvalidOperationException($"Unsupported field type {field.Type} for '{field.Name}'"),
                };
            }
            return result;
        }

        private sealed class ChannelResponseReader : IAsyncStreamReader<AppendRowsResponse>
        {
            private readonly ChannelReader<AppendRowsResponse> _channel;
            public ChannelResponseReader(ChannelReader<AppendRowsResponse> channel) => _channel = channel;
            public AppendRowsResponse Current { get; private set; } = null!;

            public async Task<bool> MoveNext(CancellationToken cancellationToken)
            {
                if (!await _channel.WaitToReadAsync(cancellationToken)) return false;
                Current = await _channel.ReadAsync(cancellationToken);
                return true;
            }
        }
    }
}
