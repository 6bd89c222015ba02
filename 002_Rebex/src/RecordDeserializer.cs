/*
 * Parses one TLS record from the front of a byte buffer and, when a cipher spec is given,
 * authenticates and decrypts it. DeriveKeys is the entry point. DoDeserializeRecord reads or
 * reuses the 5-byte header, waits until the whole fragment is present, then chains ProcessRecord,
 * the plain-text size check, the empty-record check and result creation through the TlsResult bind
 * helpers, so the first failing step's alert ends the chain. The caller's sequence source advances
 * once per parsed record that is not change-cipher-spec. Before each decryption the AEAD transform
 * is given its additional data, tag and sequence.
 */
using System;

internal class RecordDeserializer : IKeyScheduler
{
	public const string CipherTextMaxSizeMessage = "TLS cipher text max size exceeded. The length MUST NOT exceed 2 ^ 14 + 256 bytes.";

	public const string PlainTextMaxSizeMessage = "TLS plain text max size exceeded. The length MUST NOT exceed 16384 bytes.";

	public const string InnerPlainTextMaxSizeMessage = "TLS inner plain text max size exceeded. The length MUST NOT exceed  2 ^ 14 + 1  bytes.";

	public const string ClearTextZeroPaddingMessage = "Clear text contains only zero bytes (padding).";

	public const string UnknownContentTypeMessage = "Unknown record content type.";

	public const string EmptyHandshakeRecordMessage = "Handshake and alert protocols does not allow empty record.";

	/// <summary>
	/// The static pipeline steps are held in delegate fields so each parse passes the same delegate
	/// instances to the bind helpers.
	/// </summary>
	private static readonly Func<DecryptedRecord, TlsResult<DecryptedRecord>> checkMaxPlainTextSizeFunc = CheckMaxPlainTextSize;

	private static readonly Func<DecryptedRecord, TlsResult<DecryptedRecord>> checkNonEmptyRecordFunc = CheckNonEmptyRecordForNonApplicationDataRecord;

	private static readonly Func<DecryptedRecord, RecordHeader, DataBuffer<byte>, DataBuffer<byte>, TlsResult<RecordParseResult>> createParseResultFunc = CreateDeserializedRecordWithPendingReadDataForFragmentDeserialization;

	/// <summary>
	/// Bound to the virtual ProcessRecord in the constructor, so a subclass override is what the
	/// pipeline runs.
	/// </summary>
	private readonly Func<DataBuffer<byte>, Optional<AeadTransform>, ISequenceSource, RecordType2, TlsResult<DecryptedRecord>> processRecordFunc;

	/// <summary>
	/// Builds the reader that DoDeserializeRecord uses to parse the record header fields.
	/// </summary>
	private readonly IPacketCodec packetCodec;

	public RecordDeserializer(IPacketCodec bigEndianReaderPool)
	{
		if (bigEndianReaderPool == null)
		{
			throw new ArgumentNullException("bigEndianReaderPool");
		}
		processRecordFunc = ProcessRecord;
		packetCodec = bigEndianReaderPool;
	}

	/// <summary>
	/// A null counter throws before the try block. Any exception inside the parse becomes an
	/// internal-error alert result instead of propagating.
	/// </summary>
	public TlsResult<RecordParseResult> DeriveKeys(DataBuffer<byte> arraySegment, Optional<RecordHeader> recordHeader, Optional<AeadTransform> cipherSpecs, ISequenceSource readRecordCounter)
	{
		if (readRecordCounter == null)
		{
			throw new ArgumentNullException("readRecordCounter");
		}
		try
		{
			// An empty buffer short-circuits to the default result without touching the counter.
			if (arraySegment.IsEmpty)
			{
				return RecordParseResult.Default;
			}
			return DoDeserializeRecord(arraySegment, recordHeader, cipherSpecs, readRecordCounter);
		}
		catch (Exception ex)
		{
			return TlsAlert.InternalErrorAlert(ex);
		}
	}

	/// <summary>
	/// Without a cipher spec the fragment is passed through unchanged and flagged as not decrypted.
	/// </summary>
	protected virtual TlsResult<DecryptedRecord> ProcessRecord(DataBuffer<byte> sharedArrayChunk, Optional<AeadTransform> cipherSpecs, ISequenceSource readRecordCounter, RecordType2 contentType)
	{
		if (!cipherSpecs.HasValue)
		{
			return new DecryptedRecord(sharedArrayChunk, contentType, isRecordDecrypted: false);
		}
		return DecryptRecord(sharedArrayChunk, cipherSpecs.GetValue(), readRecordCounter, contentType);
	}

	/// <summary>
	/// The record content is ciphertext followed by a tag of TagSize bytes. Decryption yields the
	/// inner plaintext: payload, one content-type byte, then optional zero padding.
	/// </summary>
	protected virtual TlsResult<DecryptedRecord> DecryptRecord(DataBuffer<byte> recordContent, AeadTransform cipherSpecs, ISequenceSource readRecordCounter, RecordType2 contentType)
	{
		// An alert record of exactly two bytes is taken as plaintext, not decrypted.
		if (contentType == RecordType2.Alert && recordContent.Count == 2)
		{
			return new DecryptedRecord(recordContent, contentType, isRecordDecrypted: false);
		}
		// Change-cipher-spec records are never decrypted.
		if (contentType == RecordType2.ChangeCipherSpec)
		{
			return new DecryptedRecord(recordContent, contentType, isRecordDecrypted: false);
		}
		// The additional data is built from the full received length, tag included, with the
		// record's outer content type.
		AeadAdditionalData2 state = RecordSerializer.Encode(recordContent.Count, contentType, cipherSpecs.GetAdditionalDataWriter());
		cipherSpecs.SetAdditionalData(state);
		// The tag is taken from the last TagSize bytes of the record.
		AuthenticationTag tag = new AuthenticationTag(recordContent.Slice(recordContent.Count - (int)cipherSpecs.TagSize), cipherSpecs.TagSize);
		cipherSpecs.SetTag(tag);
		cipherSpecs.SetSequence(readRecordCounter);
		DataBuffer<byte> cipherText = recordContent.Slice(0, recordContent.Count - (int)cipherSpecs.TagSize);
		// Decryption runs in place on cipherText.Copy(), not on the received slice.
		DataBuffer<byte> clearText = cipherText.Copy();
		try
		{
			cipherSpecs.Transform(clearText, clearText);
		}
		catch (Exception ex)
		{
			ExceptionHelper.Rethrow(ex);
			return TlsAlert.BadRecordMacAlert(ex);
		}
		// The inner plaintext may be one byte longer than 16384 to hold the content-type byte.
		if (clearText.Count > 16385)
		{
			return TlsAlert.RecordOverflowAlert("RecordDeserializer/DecryptRecord - TLS inner plain text max size exceeded. The length MUST NOT exceed  2 ^ 14 + 1  bytes.");
		}
		// Scans back from the end past the zero padding. For clear text [P1, P2, T, 0, 0], i stops
		// at index 2, the type byte T.
		int i;
		for (i = clearText.Count - 1; i >= 0 && clearText[i] == 0; i--)
		{
		}
		// No non-zero byte means there is no content-type byte, so the record is rejected.
		if (i < 0)
		{
			return TlsAlert.UnexpectedMessageAlert("RecordDeserializer/DecryptRecord - Clear text contains only zero bytes (padding).");
		}
		DataBuffer<byte> arraySegment = clearText.Slice(0, i + 1);
		// The last byte left after the padding is removed is the real content type, and it
		// replaces the outer header's type.
		RecordType2 tlsContentType = (RecordType2)arraySegment[arraySegment.Count - 1];
		TlsResult<Unit> qq = CheckContentType(tlsContentType);
		if (qq.IsError)
		{
			return new TlsResult<DecryptedRecord>(qq.Error);
		}
		// The payload excludes the trailing type byte. In the example above it is [P1, P2].
		return new DecryptedRecord(arraySegment.Slice(0, arraySegment.Count - 1), tlsContentType, isRecordDecrypted: true);
	}

	/// <summary>
	/// The range test itself belongs to RecordHeader.IsValidPayloadLength. Only the alert message
	/// here mentions 2^14 + 256.
	/// </summary>
	protected virtual TlsResult<Unit> CheckMaxCipherTextLength(ushort length)
	{
		if (!RecordHeader.IsValidPayloadLength(length))
		{
			return TlsAlert.RecordOverflowAlert("RecordDeserializer/CheckMaxCipherTextLength - TLS cipher text max size exceeded. The length MUST NOT exceed 2 ^ 14 + 256 bytes.");
		}
		return Unit.Value;
	}

	protected virtual TlsResult<Unit> CheckContentType(RecordType2 tlsContentType)
	{
		if (!TlsValueHelpers.IsTlsContentType(tlsContentType))
		{
			return TlsAlert.UnexpectedMessageAlert("RecordDeserializer/CheckContentType - Unknown record content type.");
		}
		return Unit.Value;
	}

	/// <summary>
	/// Returns NeedMoreData with a missing-byte count when the buffer is short. Otherwise it runs
	/// the pipeline and gives back the bytes after this record as the remaining data.
	/// </summary>
	private TlsResult<RecordParseResult> DoDeserializeRecord(DataBuffer<byte> arraySegment, Optional<RecordHeader> recordHeader, Optional<AeadTransform> cipherSpecs, ISequenceSource readRecordCounter)
	{
		// Fewer than 5 bytes cannot hold a header. The whole input comes back as remaining with a
		// missing count of 0.
		if (arraySegment.Count < 5)
		{
			return new RecordParseResult(HandshakeStep.NeedMoreData, DataBuffer<byte>.Empty, DataBuffer<byte>.Empty, arraySegment, default(RecordType2), null, Optional<RecordHeader>.None, 0);
		}
		RecordHeader header;
		// On a retry after NeedMoreData the caller can pass the earlier header back, which skips
		// re-parsing and re-validating it.
		if (recordHeader.IsNone)
		{
			RecordType2 contentType;
			ProtocolVersion tlsProtocolVersion;
			ushort num;
			// The header is one content-type byte, a 16-bit version and a 16-bit fragment length.
			// The type and length are checked before any body bytes are used.
			using (IBufferedReader reader = packetCodec.Encode(arraySegment))
			{
				contentType = (RecordType2)reader.ReadByte();
				TlsResult<Unit> qq2 = CheckContentType(contentType);
				if (qq2.IsError)
				{
					return qq2.Error;
				}
				tlsProtocolVersion = (ProtocolVersion)reader.ReadUInt16();
				num = reader.ReadUInt16();
			}
			TlsResult<Unit> qq3 = CheckMaxCipherTextLength(num);
			if (qq3.IsError)
			{
				return qq3.Error;
			}
			header = new RecordHeader(contentType, tlsProtocolVersion, num);
		}
		else
		{
			header = recordHeader.GetValue();
		}
		// Both paths skip the 5 header bytes, so a supplied header must still sit at the front of
		// the buffer.
		DataBuffer<byte> arraySegment2 = arraySegment.Slice(5);
		if (arraySegment2.Count < header.Length)
		{
			// For example, a header length of 300 with 100 body bytes buffered reports 200
			// missing. The header is returned for reuse on the next call.
			int missingLength = header.Length - arraySegment2.Count;
			return new RecordParseResult(HandshakeStep.NeedMoreData, DataBuffer<byte>.Empty, DataBuffer<byte>.Empty, arraySegment, header.ContentType, null, header, missingLength);
		}
		// Bytes past this record's fragment belong to following records and are returned
		// untouched.
		DataBuffer<byte> remaining = arraySegment2.Slice(header.Length);
		// The chain is process or decrypt, then the plain-text size check, then the empty-record
		// check, then the parsed result.
		TlsResult<RecordParseResult> qq4 = ResultMonadExtensions.SelectWithThree(
			ResultMonadExtensions.Bind(
				ResultMonadExtensions.Bind(processRecordFunc(arraySegment2.Slice(0, header.Length), cipherSpecs, readRecordCounter, header.ContentType), checkMaxPlainTextSizeFunc),
				checkNonEmptyRecordFunc),
			createParseResultFunc, header, remaining, arraySegment);
		// The content type tested here is the decrypted inner type, so only successful
		// non-change-cipher-spec records consume a read sequence number.
		if (qq4.HasValue && qq4.Value.ContentType != RecordType2.ChangeCipherSpec)
		{
			readRecordCounter.NextSequenceNumber();
		}
		// A failed record still hands back any trailing bytes by attaching them to the error.
		if (qq4.IsError && !remaining.IsEmpty)
		{
			qq4 = qq4.Error.WithData(remaining);
		}
		return qq4;
	}

	private static TlsResult<RecordParseResult> CreateDeserializedRecordWithPendingReadDataForFragmentDeserialization(DecryptedRecord deserializationResult, RecordHeader header, DataBuffer<byte> remaining, DataBuffer<byte> arraySegment)
	{
		// The raw span reported covers the 5-byte header plus the fragment length from that
		// header, the wire length of the record.
		return new RecordParseResult(HandshakeStep.Parsed, arraySegment.Slice(0, 5 + header.Length), deserializationResult.Payload, remaining, deserializationResult.ContentType, deserializationResult.IsDecrypted, header, 0);
	}

	/// <summary>
	/// Empty payloads are rejected only for alert and handshake records. Application data and other
	/// types may be empty.
	/// </summary>
	private static TlsResult<DecryptedRecord> CheckNonEmptyRecordForNonApplicationDataRecord(DecryptedRecord deserializationResult)
	{
		DataBuffer<byte> content = deserializationResult.Payload;
		if (content.IsEmpty && (deserializationResult.ContentType == RecordType2.Alert || deserializationResult.ContentType == RecordType2.Handshake))
		{
			return TlsAlert.UnexpectedMessageAlert("RecordDeserializer/checkContentTypeAndContentRules - Handshake and alert protocols does not allow empty record.");
		}
		return deserializationResult;
	}

	/// <summary>
	/// Applies to the payload after the type byte and padding are removed, so the limit is 16384
	/// rather than 16385.
	/// </summary>
	private static TlsResult<DecryptedRecord> CheckMaxPlainTextSize(DecryptedRecord deserializationResult)
	{
		DataBuffer<byte> content = deserializationResult.Payload;
		if (content.Count > 16384)
		{
			return TlsAlert.RecordOverflowAlert("RecordDeserializer/checkMaxPlainTextSize - TLS plain text max size exceeded. The length MUST NOT exceed 16384 bytes.");
		}
		return deserializationResult;
	}

	/// <summary>
	/// Holds the output of ProcessRecord or DecryptRecord: the payload, the effective content type,
	/// and whether decryption took place.
	/// </summary>
	protected struct DecryptedRecord
	{
		[Persisted]
		private DataBuffer<byte> content;

		[Persisted]
		private RecordType2 contentType;

		[Persisted]
		private bool isRecordDecrypted;

		public DecryptedRecord(DataBuffer<byte> content, RecordType2 contentType, bool isRecordDecrypted)
		{
			this.content = content;
			this.contentType = contentType;
			this.isRecordDecrypted = isRecordDecrypted;
		}

		public DataBuffer<byte> Payload
		{
			get { return content; }
		}

		public RecordType2 ContentType
		{
			get { return contentType; }
		}

		public bool IsDecrypted
		{
			get { return isRecordDecrypted; }
		}
	}
}
