/*
 * Turns a block of data into one or more TLS records written back to back into a single buffer
 * rented from ArrayPool. The data is cut into fragments of at most 16384 bytes, and each fragment
 * gets a header and is either written as is or encrypted. An encrypted fragment becomes an RFC
 * 8446 inner plaintext (payload, real content type, zero padding) under an outer
 * ApplicationData/TLS 1.2 header, followed by the authentication tag. The shared write counter is
 * incremented after each record, and the returned SerializedRecord holds the written bytes and how
 * many records they contain.
 */
using System;

internal class RecordSerializer :
    RecordSerializerBase,
    IDisposable
{
    private readonly RandomBytesGenerator randomBytesGenerator;

    private static readonly Func<Segment<byte>, ContentType, ProtocolVersion, AsyncResult<RecordHeader>> CreateHeaderFunc = CreateHeader;
    private static readonly Func<RecordHeader, RandomBytesGenerator, AsyncResult<RecordLocation>> CreateLocationFunc = CreateLocation;
    private static readonly Func<RecordLocation, Optional<CipherParameters2>, IWriteRecordCounter, BigEndianWriter, AsyncResult<RecordLocation>> WriteRecordFunc = WriteRecord;
    private static readonly Func<RecordLocation, Segment<byte>, AsyncResult<Segment<byte>>> GetRemainingDataFunc = GetRemainingData;

    public RecordSerializer(RandomBytesGenerator randomBytesGenerator)
    {
        if (randomBytesGenerator == null)
            throw new ArgumentNullException(nameof(randomBytesGenerator));

        this.randomBytesGenerator = randomBytesGenerator;
    }

    /// <summary>
    /// This overload uses TLS 1.2 as the record protocol version.
    /// </summary>
    public AsyncResult<SerializedRecord> Serialize(
        Segment<byte> rawData,
        ContentType contentType,
        Optional<CipherParameters2> writeRecordCipher,
        IWriteRecordCounter writeRecordCounter)
        => this.Serialize(rawData, contentType, ProtocolVersion.Tls12, writeRecordCipher, writeRecordCounter);

    public AsyncResult<SerializedRecord> Serialize(
        Segment<byte> rawData,
        ContentType contentType,
        ProtocolVersion protocolVersionForRecords,
        Optional<CipherParameters2> writeRecordCipher,
        IWriteRecordCounter writeRecordCounter
    )
    {
        TlsHelpers.ValidateContentType(contentType);

        // Only ApplicationData may be empty; CreateLocation gives such a record random padding.
        if (rawData.IsEmpty && contentType != ContentType.ApplicationData)
            throw new ArgumentException(nameof(rawData));

        if (protocolVersionForRecords == 0)
            throw new ArgumentException(nameof(protocolVersionForRecords));

        if (writeRecordCounter == null)
            throw new ArgumentNullException(nameof(writeRecordCounter));

        try
        {
            // The argument checks above throw, but exceptions from SerializeCore become an error
            // result.
            return this.SerializeCore(
                rawData,
                contentType,
                writeRecordCipher,
                writeRecordCounter,
                protocolVersionForRecords
            );
        }
        catch (Exception ex)
        {
            return ErrorFactory.FromException(ex);
        }
    }

    protected virtual AsyncResult<SerializedRecord> SerializeCore(
        Segment<byte> plainText,
        ContentType contentType,
        Optional<CipherParameters2> writeRecordCipher,
        IWriteRecordCounter writeRecordCounter,
        ProtocolVersion protocolVersionForRecords
    )
    {
        // For example, 40000 bytes give 40000 / 16384 + 1 = 3 fragments and a buffer of 3 * 16640
        // + 3 * 5 = 49935 bytes. 16640 is 2^14 + 256 and 5 is the header size.
        var fragmentCount = plainText.Count / 16384 + 1;
        var tupleCount = fragmentCount * 16640 + fragmentCount * 5;

        var buffer = ArrayPool<byte>.Shared.Rent(tupleCount);
        var writer = new BigEndianWriter(buffer);
        var remaining = DeferredExtensions.Success(plainText);
        // The counter value before the loop is kept so CreateSerializedRecord can count the
        // records written.
        var firstSequenceNumber = writeRecordCounter.Current;

        // The loop body runs at least once, so empty ApplicationData still produces one record.
        // Each pass consumes up to 16384 bytes of remaining.
        do
        {
            remaining = CreateHeaderFunc.Invoke(remaining.Value, contentType, protocolVersionForRecords)
                .Then(CreateLocationFunc, this.randomBytesGenerator)
                .Then(WriteRecordFunc, writeRecordCipher, writeRecordCounter, writer)
                .Then(GetRemainingDataFunc, remaining.Value);

            // The increment follows WriteRecord, so a protected record is sealed with the sequence
            // number current before it.
            if (remaining.IsSuccess)
                writeRecordCounter.Increment();
        }
        while (remaining.IsSuccess && !remaining.Value.IsEmpty);

        if (!remaining.IsSuccess)
            return new AsyncResult<SerializedRecord>(remaining.Error);

        return CreateSerializedRecord(writeRecordCounter, writer, tupleCount, buffer, firstSequenceNumber);
    }

    /// <summary>
    /// Drops the bytes just written as this record's payload.
    /// </summary>
    private static AsyncResult<Segment<byte>> GetRemainingData(RecordLocation location, Segment<byte> data) => data.Slice(location.Header.Length);

    private static void WriteHeaderPrefix(BigEndianWriter writer, ContentType contentType, ProtocolVersion protocolVersion)
    {
        writer.WriteByte((byte)contentType);
        writer.WriteUInt16((ushort)protocolVersion);
    }

    private static SerializedRecord CreateSerializedRecord(IWriteRecordCounter writeRecordCounter, BigEndianWriter writer, int bufferLength, byte[] buffer, ulong firstSequenceNumber)
    {
        // If the writer's position has gone past the rented array's length, the bytes come from
        // writer.ToSegment(); otherwise the rented array is exposed up to Position.
        var payload = writer.Position > buffer.Length
            ? writer.ToSegment()
            : ArrayExtensions2.AsSegment(buffer, 0, writer.Position);
        // The number of records written in this call, stored in SerializedRecord as its sequence
        // number.
        var recordCount = writeRecordCounter.Current - firstSequenceNumber;
        return new SerializedRecord(payload, recordCount);
    }

    private static AsyncResult<RecordLocation> WriteRecord(RecordLocation location, Optional<CipherParameters2> writeRecordCipher, IWriteRecordCounter writeRecordCounter, BigEndianWriter writer)
    {
        if (writeRecordCipher.HasValue)
            WriteProtectedRecord(location, writeRecordCipher.GetValue(), writeRecordCounter, writer);
        else
            WritePlainRecord(location.Header, writer);

        return location;
    }

    private static void WritePlainRecord(RecordHeader header, BigEndianWriter writer)
    {
        WriteHeaderPrefix(writer, header.ContentType, header.Version);
        writer.WriteUInt16(header.Length);
        PacketWriteExtensions.WriteSegments(writer, header.Payload);
    }

    private static void WriteProtectedRecord(RecordLocation location, CipherParameters2 writeRecordCipher, IRecordCounterSplit writeRecordCounter, BigEndianWriter writer)
    {
        // The segment is sized EndOffset + 1 and filled with the payload, one content-type byte
        // and Offset zero bytes. DecryptRecord strips this layout.
        var innerPlainTextLength = location.EndOffset + 1;
        var innerPlainText = ArrayExtensions2.AsSegment(ArrayPool<byte>.Shared.Rent(innerPlainTextLength), 0, innerPlainTextLength);

        var innerWriter = new BigEndianWriter(innerPlainText);
        PacketWriteExtensions.WriteSegments(innerWriter, location.Payload);
        innerWriter.WriteByte((byte)location.ContentType);
        innerWriter.WriteZeros(location.Offset);

        // For example, a 100-byte payload with no padding gives 101 inner bytes; with a 16-byte
        // tag, 117 goes into the header. The nonce is derived from 117 and ApplicationData before
        // Transform.
        var tagLength = (int)writeRecordCipher.TagLength;
        writeRecordCipher.SetSequenceNumber(writeRecordCounter);
        var cipherTextLength = innerPlainText.Count + tagLength;
        var nonce = RecordFactory.WriteRecord(cipherTextLength, ContentType.ApplicationData, writeRecordCipher.GetNonceWriter());
        writeRecordCipher.SetNonce(nonce);
        writeRecordCipher.Transform(innerPlainText, innerPlainText);

        // The outer header is always ApplicationData and TLS 1.2, whatever the real content type
        // or the requested record version.
        WriteHeaderPrefix(writer, ContentType.ApplicationData, ProtocolVersion.Tls12);
        writer.WriteUInt16((ushort)cipherTextLength);
        PacketWriteExtensions.WriteSegments(writer, innerPlainText);

        // The tag is written straight into the writer's free space after the cipher text. Capacity
        // is therefore ensured first, and Position is advanced by hand afterwards.
        EnsureTagCapacity(writeRecordCipher, writer);
        var tag = ListReader.GetFreeSpace(writer).Slice(0, tagLength);
        writeRecordCipher.WriteTag(new AuthenticationTag(tag));
        writer.Position += tagLength;

        // The pooled inner buffer is wiped with SecureMemory.Clear once its bytes have been copied
        // into the writer.
        SecureMemory.Clear(innerPlainText);
    }

    private static void EnsureTagCapacity(CipherParameters2 writeRecordCipher, BigEndianWriter writer)
    {
        // Raises the writer's required capacity by one tag length when the tag would not fit.
        if (writer.Capacity < writer.Position + (int)writeRecordCipher.TagLength)
            writer.RequiredCapacity = writer.Capacity + (int)writeRecordCipher.TagLength;
    }

    private static AsyncResult<RecordLocation> CreateLocation(RecordHeader header, RandomBytesGenerator randomBytesGenerator)
    {
        var paddingLength = 0;
        // Only an empty ApplicationData record is padded, with a length taken from
        // NextUInt32(4096u).
        if (header.Payload.IsEmpty && header.ContentType == ContentType.ApplicationData)
            paddingLength = (int)randomBytesGenerator.NextUInt32(4096u);

        return new RecordLocation(header, paddingLength);
    }

    private static AsyncResult<RecordHeader> CreateHeader(Segment<byte> data, ContentType contentType, ProtocolVersion protocolVersionForRecords)
    {
        // Fragments hold at most 16384 bytes; 40000 bytes split into 16384, 16384 and 7232.
        var payloadLength = Math.Min(data.Count, 16384);
        return new RecordHeader(contentType, data.Slice(0, payloadLength), protocolVersionForRecords);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // The generator passed to the constructor is disposed here, so this instance owns it.
        this.randomBytesGenerator.Dispose();
    }

    public void Dispose() => this.Dispose(true);
}
