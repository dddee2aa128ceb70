using System.Globalization;
using Google.Api.Gax.Grpc;
using Google.Cloud.BigQuery.Storage.V1;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using RalriDor.Core.Pipeline;

namespace RalriDor.Core.Targets;

/// <summary>
/// Pushes rows into a typed BigQuery table through the BigQuery Storage Write API on the table's built-in
/// <c>_default</c> stream (at-least-once, no exclusive-write lock), replacing a pre-Selvidor load job.
/// This is the load path this feature exists for: a load job needs
/// <c>bigquery.jobs.create</c>, which a Selvidor <c>roles/bigquery.dataEditor</c> identity does not have at project
/// level; the Storage Write API needs only the <c>bigquery.tables.updateData</c> it holds on the table.
///
/// Connectionless: the <c>_default</c> stream is addressed by its well-known name and needs no stream
/// create/finalize. Rows go out in sub-batches capped at <see cref="MaxAppendBytes"/>; the
/// writer schema (a DescriptorProto) is sent once, on the first append of the stream.
///
/// Encoding is a hand-rolled protobuf DescriptorProto over the given columns. Bool, integer, float and bytes
/// columns are written natively; every other column is written as a string literal.
/// </summary>
internal sealed class BigQueryDefaultLoad : IAsyncDisposable {
    /// <summary>Upper bound on the encoded row bytes sent in one append.</summary>
    private const int MaxAppendBytes = 18 * 1024 * 1024;

    /// <summary>
    /// The client is borrowed, not owned; DisposeAsync only closes the append stream.
    /// </summary>
    private readonly BigQueryWriteClient _client;
    private readonly string _streamName;
    private readonly IReadOnlyList<string> _columnNames;
    private readonly IReadOnlyList<GenericType> _columnTypes;
    private readonly DescriptorProto _descriptor;

    /// <summary>
    /// Null until InitAsync runs; AppendAsync and CommitAsync assume it has been called first.
    /// </summary>
    private BigQueryWriteClient.AppendRowsStream? _rpc;
    private AsyncResponseStream<AppendRowsResponse>? _responseStream;
    /// <summary>
    /// Records that WriteCompleteAsync already ran, so DisposeAsync does not complete the write
    /// side a second time.
    /// </summary>
    private bool _writeCompleted;

    /// <summary>True once at least one sub-batch has been accepted by the server — i.e. the table received data.</summary>
    public bool HasData { get; private set; }

    public BigQueryDefaultLoad(
        BigQueryWriteClient client,
        string projectId,
        string datasetId,
        string tableId,
        IReadOnlyList<string> columnNames,
        IReadOnlyList<GenericType> columnTypes) {

        _client = client;
        // Every load on the same table shares this one _default stream name, so rows are not
        // isolated per load.
        _streamName = $"projects/{projectId}/datasets/{datasetId}/tables/{tableId}/_default";
        _columnNames = columnNames;
        _columnTypes = columnTypes;
        // The descriptor is built once; field numbers are column positions plus one, and EncodeRow
        // relies on that same numbering.
        _descriptor = BuildDescriptor(columnNames, columnTypes);
    }

    /// <summary>Opens the bidirectional stream. The schema rides along on the first append.</summary>
    public Task InitAsync(CancellationToken ct) {
        _rpc = _client.AppendRows();
        _responseStream = _rpc.GetResponseStream();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Encodes and appends a batch of rows. Each row is one value per column, in column order; a null value is
    /// written as NULL. Returns once the server has accepted every row of the batch.
    /// </summary>
    public async Task AppendAsync(IReadOnlyList<object[]> rows, CancellationToken ct) {
        if (rows.Count == 0) {
            return;
        }

        // Every row must have at least as many values as there are column names, or EncodeRow
        // indexes past its end.
        var subBatch = new List<ByteString>(rows.Count);
        var subBatchBytes = 0;

        foreach (var row in rows) {
            ct.ThrowIfCancellationRequested();

            var encoded = EncodeRow(row);

            // A row larger than the cap still goes out alone in its own sub-batch, since the check
            // only splits a non-empty batch. For example, 10 MB then 9 MB of rows makes two
            // appends.
            if (subBatch.Count > 0 && subBatchBytes + encoded.Length > MaxAppendBytes) {
                // Sub-batches are sent one at a time and awaited, so at most one append is in
                // flight and each response matches its request.
                await SendSubBatchAsync(subBatch, ct);
                subBatch.Clear();
                subBatchBytes = 0;
            }

            subBatch.Add(encoded);
            subBatchBytes += encoded.Length;
        }

        if (subBatch.Count > 0) {
            await SendSubBatchAsync(subBatch, ct);
        }
    }

    private async Task SendSubBatchAsync(List<ByteString> encodedRows, CancellationToken ct) {
        var protoRows = new ProtoRows();
        protoRows.SerializedRows.AddRange(encodedRows);

        var request = new AppendRowsRequest {
            ProtoRows = new AppendRowsRequest.Types.ProtoData { Rows = protoRows }
        };

        // The flag is cleared only after a successful response, so if the first append fails, a
        // retry on the same stream still sends the schema.
        var isFirstRequest = _firstAppend;
        if (isFirstRequest) {
            request.WriteStream = _streamName;
            request.ProtoRows.WriterSchema = new ProtoSchema { ProtoDescriptor = _descriptor };
        }

        // Each write is followed by exactly one MoveNextAsync, which keeps the request and
        // response counts in step.
        await _rpc!.WriteAsync(request);

        if (!await _responseStream!.MoveNextAsync()) {
            throw new InvalidOperationException("BigQuery Storage Write API: response stream closed unexpectedly");
        }

        var response = _responseStream.Current;
        if (response.Error != null) {
            throw new InvalidOperationException("BigQuery Storage Write API error: " + response.Error.Message);
        }

        // Only the first row error is reported, and the whole batch is rejected with it.
        if (response.RowErrors.Count > 0) {
            throw new InvalidOperationException(
                "BigQuery Storage Write API row error: " + response.RowErrors[0].Message);
        }

        // Set after every accepted append; an earlier accepted sub-batch stays in the table even
        // if a later one fails.
        HasData = true;

        if (isFirstRequest) {
            _firstAppend = false;
        }
    }

    private bool _firstAppend = true;

    /// <summary>
    /// Closes the write side of the stream (<c>_default</c> is a commit-per-append stream, so there is
    /// nothing to finalize or BatchCommit), then drains the remaining responses.
    /// </summary>
    public async Task CommitAsync(CancellationToken ct) {
        // There is no commit step: rows are visible as each append is accepted, so this only
        // closes the stream.
        await _rpc!.WriteCompleteAsync();
        _writeCompleted = true;

        // The final response confirms the stream closed cleanly; drain it so a late error surfaces here.
        while (await _responseStream!.MoveNextAsync()) {
            // no per-append bookkeeping left to do
        }
    }

    public async ValueTask DisposeAsync() {
        if (_rpc == null) {
            return;
        }

        if (!_writeCompleted) {
            try {
                // Closes the write side only when CommitAsync has not done so; any failure here is
                // ignored.
                await _rpc.WriteCompleteAsync();
            } catch {
                // best-effort close on a stream that is already broken
            }
        }

        try {
            _rpc.Dispose();
        } catch {
            // closing a broken stream can throw; the load result was already decided
        }
    }

    /// <summary>
    /// Decimal text is written with invariant culture, for example 1.5 rather than 1,5. Values that
    /// do not convert to decimal fall back to their own ToString.
    /// </summary>
    private static string ConvertDecimalSafe(object val) {
        try {
            var dec = (decimal)Convert.ChangeType(val, typeof(decimal));
            return dec.ToString(System.Globalization.CultureInfo.InvariantCulture);
        } catch (OverflowException) {
            return val.ToString()!;
        } catch (FormatException) {
            return val.ToString()!;
        }
    }

    #region Schema

    private static DescriptorProto BuildDescriptor(IReadOnlyList<string> columnNames, IReadOnlyList<GenericType> columnTypes) {
        var descriptor = new DescriptorProto { Name = "Row" };

        // Every field is optional: NULLs are encoded by omitting the field.
        for (var i = 0; i < columnNames.Count; i++) {
            // Column names become proto field names verbatim and must match the table's column
            // names.
            descriptor.Field.Add(new FieldDescriptorProto {
                Name = columnNames[i],
                Number = i + 1,
                Type = ToProtoType(columnTypes[i]),
                Label = FieldDescriptorProto.Types.Label.Optional
            });
        }

        return descriptor;
    }

    /// <summary>
    /// Int and Long both map to INT64, and every type not listed here, including Decimal, dates and
    /// Uuid, is sent as a string.
    /// </summary>
    private static FieldDescriptorProto.Types.Type ToProtoType(GenericType t) => t switch {
        GenericType.Bool => FieldDescriptorProto.Types.Type.Bool,
        GenericType.Int or GenericType.Long => FieldDescriptorProto.Types.Type.Int64,
        GenericType.Float => FieldDescriptorProto.Types.Type.Double,
        GenericType.Bytes => FieldDescriptorProto.Types.Type.Bytes,
        _ => FieldDescriptorProto.Types.Type.String
    };

    #endregion

    #region Encoding

    private ByteString EncodeRow(object[] row) {
        // The coded stream must be disposed, which flushes it, before ms.ToArray() reads the
        // buffer; leaveOpen keeps ms usable for that read.
        using var ms = new MemoryStream();
        using (var output = new CodedOutputStream(ms, leaveOpen: true)) {
            for (var i = 0; i < _columnNames.Count; i++) {
                var val = row[i];
                if (val == null) {
                    continue; // optional field omitted = NULL
                }

                var fieldNumber = i + 1;
                var type = ToProtoType(_columnTypes[i]);

                switch (type) {
                    case FieldDescriptorProto.Types.Type.Bool:
                        output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
                        // Values of another runtime type go through Convert, which throws on
                        // incompatible input and fails the whole append.
                        output.WriteBool(val is bool b ? b : Convert.ToBoolean(val));
                        break;
                    case FieldDescriptorProto.Types.Type.Int64:
                        output.WriteTag(fieldNumber, WireFormat.WireType.Varint);
                        output.WriteInt64(val is long l ? l : Convert.ToInt64(val));
                        break;
                    case FieldDescriptorProto.Types.Type.Double:
                        output.WriteTag(fieldNumber, WireFormat.WireType.Fixed64);
                        output.WriteDouble(val is double d ? d : Convert.ToDouble(val));
                        break;
                    case FieldDescriptorProto.Types.Type.Bytes: {
                        // Non-byte-array values for a bytes column are expected to be base64 text;
                        // anything else makes FromBase64String throw.
                        var bytes = val is byte[] arr ? arr : Convert.FromBase64String(val.ToString()!);
                        output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
                        output.WriteBytes(ByteString.CopyFrom(bytes));
                        break;
                    }
                    default:
                        output.WriteTag(fieldNumber, WireFormat.WireType.LengthDelimited);
                        output.WriteString(ToStringValue(val, _columnTypes[i]));
                        break;
                }
            }
        }

        return ByteString.CopyFrom(ms.ToArray());
    }

    /// <summary>Canonical string forms the typed columns accept: ISO dates/times, offset literals, numeric text.</summary>
    private static string ToStringValue(object val, GenericType type) => type switch {
        GenericType.Date when val is DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        GenericType.Date when val is DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),

        GenericType.Time when val is TimeOnly t => t.ToString("HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
        GenericType.Time when val is TimeSpan t => t.ToString(@"hh\:mm\:ss\.ffffff", CultureInfo.InvariantCulture),

        GenericType.DateTime when val is DateTime d => DateTime.SpecifyKind(d, DateTimeKind.Unspecified)
            .ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture),

        GenericType.DateTimeOffset when val is DateTimeOffset d =>
            d.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
        GenericType.DateTimeOffset when val is DateTime d =>
            (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc))
                .ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),

        GenericType.Decimal => ConvertDecimalSafe(val),

        GenericType.Uuid when val is Guid g => g.ToString(),

        // INT64/FLOAT64/BOOL/BYTES are written natively above; everything else takes the value verbatim.
        _ => val.ToString()!
    };

    #endregion
}
