/*
 * Parses one TLS record from the front of a byte buffer. It reads the 5-byte header (or uses a
 * header supplied by the caller) and reports NeedMoreData when the header or payload is
 * incomplete. The payload then goes through processRecord, which passes it through unchanged
 * without a cipher and otherwise decrypts it and strips the RFC 8446 inner padding and content
 * type. The result is checked for the plaintext size limit and the rule against empty handshake
 * and alert records, then packed with the bytes that follow the record. The shared read counter
 * advances once per successfully parsed record other than ChangeCipherSpec, and failures are
 * returned as error results rather than thrown.
 */
using System;

internal class RecordDeserializer : RecordDeserializerBase
{
    public const string CipherTextSizeExceededMessage = "TLS cipher text max size exceeded. The length MUST NOT exceed 2 ^ 14 + 256 bytes.";
    public const string PlainTextSizeExceededMessage = "TLS plain text max size exceeded. The length MUST NOT exceed 16384 bytes.";
    public const string InnerPlainTextSizeExceededMessage = "TLS inner plain text max size exceeded. The length MUST NOT exceed  2 ^ 14 + 1  bytes.";
    public const string ClearTextZeroPaddingMessage = "Clear text contains only zero bytes (padding).";
    public const string UnknownContentTypeMessage = "Unknown record content type.";
    public const string EmptyHandshakeRecordMessage = "Handshake and alert protocols does not allow empty record.";

    /// <summary>
    /// The header read in DeserializeCore is 1 content-type byte, a 2-byte version and a 2-byte
    /// length.
    /// </summary>
    private const int HeaderLength = 5;

    /// <summary>
    /// Static delegates let each Then call reuse one delegate instance per stage for every record.
    /// </summary>
    private static readonly Func<DeserializedRecord, AsyncResult<DeserializedRecord>> CheckMaxPlainTextSizeFunc = CheckMaxPlainTextSize;
    private static readonly Func<DeserializedRecord, AsyncResult<DeserializedRecord>> CheckRecordRulesFunc = CheckRecordRules;
    private static readonly Func<DeserializedRecord, FragmentInfo, Segment<byte>, Segment<byte>, AsyncResult<DeserializeRecordResult>> CreateResultFunc = CreateResult;

    private readonly Func<Segment<byte>, Optional<RecordCipherContext>, RecordCounter, ContentType, AsyncResult<DeserializedRecord>> processRecord;
    private readonly BigEndianReaderPool bigEndianReaderPool;

    public RecordDeserializer(BigEndianReaderPool bigEndianReaderPool)
    {
        if (bigEndianReaderPool == null)
            throw new ArgumentNullException(nameof(bigEndianReaderPool));

        // Bound once here so DeserializeCore calls the virtual ProcessRecord, including any
        // override, through a single delegate per instance.
        this.processRecord = this.ProcessRecord;
        this.bigEndianReaderPool = bigEndianReaderPool;
    }

    public override AsyncResult<DeserializeRecordResult> Deserialize(
        Segment<byte> rawData,
        Optional<FragmentInfo> fragmentInfo,
        Optional<RecordCipherContext> readRecordCipher,
        RecordCounter readRecordCounter)
    {
        // This check sits outside the try, so a null counter throws instead of becoming an error
        // result.
        if (readRecordCounter == null)
            throw new ArgumentNullException(nameof(readRecordCounter));

        try
        {
            // An empty buffer yields DeserializeRecordResult.Empty and leaves the counter
            // untouched.
            if (rawData.IsEmpty)
                return DeserializeRecordResult.Empty;

            return this.DeserializeCore(rawData, fragmentInfo, readRecordCipher, readRecordCounter);
        }
        catch (Exception ex)
        {
            return ErrorFactory.FromException(ex);
        }
    }

    protected virtual AsyncResult<DeserializedRecord> ProcessRecord(
        Segment<byte> record,
        Optional<RecordCipherContext> readRecordCipher,
        RecordCounter readRecordCounter,
        ContentType contentType)
    {
        // Without a cipher the payload is returned as content unchanged, with isDecrypted false.
        if (!readRecordCipher.HasValue)
            return new DeserializedRecord(record, contentType, false);

        return this.DecryptRecord(record, readRecordCipher.GetValue(), readRecordCounter, contentType);
    }

    // RFC 8446 - 5.2.  Record Payload Protection
    protected virtual AsyncResult<DeserializedRecord> DecryptRecord(
        Segment<byte> record,
        RecordCipherContext readRecordCipher,
        RecordCounter readRecordCounter,
        ContentType contentType)
    {
        // A two-byte alert and any ChangeCipherSpec record are passed through as-is even when a
        // cipher is present; the cipher is not called for them.
        if (contentType == ContentType.Alert && record.Count == 2)
            return new DeserializedRecord(record, contentType, false);

        if (contentType == ContentType.ChangeCipherSpec)
            return new DeserializedRecord(record, contentType, false);

        // The value handed to SetNonce is written from the full record length (tag included) and
        // the outer content type. RecordSerializer builds it the same way from its cipher text
        // length.
        var nonce = RecordFactory.WriteRecord(record.Count, contentType, readRecordCipher.GetNonceWriter());
        readRecordCipher.SetNonce(nonce);

        // The last TagLength bytes are the authentication tag and the bytes before them are the
        // cipher text. For example, with a 100-byte record and a 16-byte tag, bytes 84 to 99 form
        // the tag and bytes 0 to 83 are transformed.
        var tagLength = (int)readRecordCipher.TagLength;
        var tag = new AuthenticationTag(record.Slice(record.Count - tagLength), readRecordCipher.TagLength);
        readRecordCipher.SetTag(tag);
        readRecordCipher.SetSequenceNumber(readRecordCounter);

        var cipherText = record.Slice(0, record.Count - tagLength);
        // Transform runs in place on innerPlainText, which comes from cipherText.Copy().
        var innerPlainText = cipherText.Copy();
        try
        {
            readRecordCipher.Transform(innerPlainText, innerPlainText);
        }
        catch (Exception ex)
        {
            // Critical exceptions are rethrown; any other failure of Transform is reported as
            // bad_record_mac.
            ThrowHelper.RethrowIfCritical(ex);
            return ErrorFactory.BadRecordMac(ex);
        }

        // The limit is 2^14 + 1 = 16385: at most 16384 content bytes plus the one content-type
        // byte.
        if (innerPlainText.Count > 16384 + 1)
            return ErrorFactory.RecordOverflow("RecordDeserializer/DecryptRecord - " + InnerPlainTextSizeExceededMessage);

        // RFC 8446 - 5.4.  Record Padding
        // The receiving implementation scans the field from the end toward the beginning until it
        // finds a non-zero octet. This non-zero octet is the content type of the message.
        var last = innerPlainText.Count - 1;
        while (last >= 0 && innerPlainText[last] == 0) last--;
        // If every byte is zero, last ends at -1 and there is no content type, so the record is
        // rejected.
        if (last < 0)
            return ErrorFactory.UnexpectedMessage("RecordDeserializer/DecryptRecord - " + ClearTextZeroPaddingMessage);

        // For example, inner bytes 'A','B',22,0,0 stop the scan at index 2. The content type is 22
        // and the content is 'A','B'.
        var plainText = innerPlainText.Slice(0, last + 1);
        var innerContentType = (ContentType)plainText[plainText.Count - 1];
        var checkContentType = this.CheckContentType(innerContentType);
        if (checkContentType.IsError)
            return checkContentType.Error;

        // Only this path marks a record as decrypted.
        return new DeserializedRecord(plainText.Slice(0, plainText.Count - 1), innerContentType, true);
    }

    protected virtual AsyncResult<Unit> CheckMaxCipherTextLength(ushort cipherTextLength)
    {
        // FragmentInfo.IsValidLength decides the limit; a failure is reported as record_overflow.
        if (!FragmentInfo.IsValidLength(cipherTextLength))
        {
            return ErrorFactory.RecordOverflow("RecordDeserializer/CheckMaxCipherTextLength - " + CipherTextSizeExceededMessage);
        }

        return Unit.Value;
    }

    protected virtual AsyncResult<Unit> CheckContentType(ContentType contentType)
    {
        if (TlsHelpers.IsValidContentType(contentType))
            return Unit.Value;

        return ErrorFactory.UnexpectedMessage("RecordDeserializer/CheckContentType - " + UnknownContentTypeMessage);
    }

    private AsyncResult<DeserializeRecordResult> DeserializeCore(
        Segment<byte> rawData,
        Optional<FragmentInfo> fragmentInfo,
        Optional<RecordCipherContext> readRecordCipher,
        RecordCounter readRecordCounter)
    {
        // With fewer than 5 bytes nothing is parsed: the whole rawData comes back as remaining,
        // with no header and a missing count of 0.
        if (rawData.Count < HeaderLength)
            return new DeserializeRecordResult(ProtectionKind.NeedMoreData, Segment<byte>.Empty, Segment<byte>.Empty, rawData, default(ContentType), null, Optional<FragmentInfo>.None, 0);

        FragmentInfo header;
        // A FragmentInfo passed in is used without re-reading or re-checking the first five bytes.
        // rawData must still start with them, because the payload is sliced from offset 5.
        if (fragmentInfo.HasNoValue)
        {
            ContentType contentType;
            ProtocolVersion protocolVersion;
            ushort cipherTextLength;
            // The pooled reader is disposed by the using block after the three fields are read in
            // header order. An invalid content type returns before the version and length are
            // read.
            using (var bigEndianReader = this.bigEndianReaderPool.GetReader(rawData))
            {
                contentType = (ContentType)bigEndianReader.ReadByte();
                var checkContentType = this.CheckContentType(contentType);
                if (checkContentType.IsError)
                    return checkContentType.Error;

                protocolVersion = (ProtocolVersion)bigEndianReader.ReadUInt16();
                cipherTextLength = bigEndianReader.ReadUInt16();
            }

            var checkCipherTextLength = this.CheckMaxCipherTextLength(cipherTextLength);
            if (checkCipherTextLength.IsError)
                return checkCipherTextLength.Error;

            header = new FragmentInfo(contentType, protocolVersion, cipherTextLength);
        }
        else
        {
            header = fragmentInfo.GetValue();
        }

        var payloadRaw = rawData.Slice(HeaderLength);
        // For example, a header length of 300 with 200 payload bytes present returns NeedMoreData
        // with 100 missing octets, keeping rawData and the parsed header.
        if (payloadRaw.Count < header.Length)
        {
            var missingOctets = header.Length - payloadRaw.Count;
            return new DeserializeRecordResult(ProtectionKind.NeedMoreData, Segment<byte>.Empty, Segment<byte>.Empty, rawData, header.ContentType, null, header, missingOctets);
        }

        // The bytes after this record's payload are handed back as remaining, for the next call.
        var remaining = payloadRaw.Slice(header.Length);
        // Each stage receives the record produced by the previous one. CreateResult additionally
        // gets the header, the remaining bytes and rawData.
        var result = this.processRecord.Invoke(payloadRaw.Slice(0, header.Length), readRecordCipher, readRecordCounter, header.ContentType)
            .Then(CheckMaxPlainTextSizeFunc)
            .Then(CheckRecordRulesFunc)
            .Then(CreateResultFunc, header, remaining, rawData);

        // The counter advances only after processing, so decryption used the current sequence
        // number; ChangeCipherSpec records do not advance it.
        if (result.IsSuccess && result.Value.ContentType != ContentType.ChangeCipherSpec)
            readRecordCounter.Increment();

        // When the record fails, any following bytes are attached to the error.
        if (result.IsError && !remaining.IsEmpty)
            result = result.Error.WithData(remaining);

        return result;
    }

    /// <summary>
    /// The consumed record is the header plus header.Length bytes of rawData; a length of 300 gives
    /// the first 305 bytes.
    /// </summary>
    private static AsyncResult<DeserializeRecordResult> CreateResult(
        DeserializedRecord record,
        FragmentInfo fragmentInfo,
        Segment<byte> remaining,
        Segment<byte> rawData)
        => new DeserializeRecordResult(ProtectionKind.Parsed, rawData.Slice(0, HeaderLength + fragmentInfo.Length), record.Content, remaining, record.ContentType, record.IsDecrypted, fragmentInfo, 0);

    /// <summary>
    /// TLS plain text max size exceeded. The length MUST NOT exceed 16384 bytes.
    /// </summary>
    private static AsyncResult<DeserializedRecord> CheckMaxPlainTextSize(DeserializedRecord record)
    {
        // 16384 is 2^14, applied to the content after any padding and the inner content type have
        // been removed.
        if (record.Content.Count > 16384)
            return ErrorFactory.RecordOverflow("RecordDeserializer/checkMaxPlainTextSize - " + PlainTextSizeExceededMessage);

        return record;
    }

    /// <summary>
    /// Handshake and alert protocols does not allow empty record.
    /// </summary>
    private static AsyncResult<DeserializedRecord> CheckRecordRules(DeserializedRecord record)
    {
        // Empty content is rejected only for Alert and Handshake; other types, such as
        // ApplicationData, may be empty.
        if (record.Content.IsEmpty && (record.ContentType == ContentType.Alert || record.ContentType == ContentType.Handshake))
            return ErrorFactory.UnexpectedMessage("RecordDeserializer/checkContentTypeAndContentRules - " + EmptyHandshakeRecordMessage);

        return record;
    }

    /// <summary>
    /// Carries one record's content and content type between the processing stages, plus whether
    /// the content came from DecryptRecord.
    /// </summary>
    protected struct DeserializedRecord
    {
        [Sensitive]
        private Segment<byte> content;
        [Sensitive]
        private ContentType contentType;
        [Sensitive]
        private bool isDecrypted;

        public DeserializedRecord(Segment<byte> content, ContentType contentType, bool isDecrypted)
        {
            this.content = content;
            this.contentType = contentType;
            this.isDecrypted = isDecrypted;
        }

        public Segment<byte> Content => this.content;
        public ContentType ContentType => this.contentType;
        public bool IsDecrypted => this.isDecrypted;
    }
}
