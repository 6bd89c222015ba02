/*
 * Serializes outgoing data into one or more TLS records in a single pooled buffer. Each record
 * carries at most 16384 payload bytes. WriteRecordCore loops: CreateEnvelope cuts the next chunk,
 * CreateFragment decides its padding, WriteFragment writes it as plaintext or AEAD-protected, and
 * GetRemainingData gives back the rest, with the write counter's epoch sequence advanced after
 * every record. The result pairs the written bytes with how far the epoch moved during the call.
 */
using System;

internal class RecordSerializer2 : IRecordEncryptor, IDisposable
{
	/// <summary>
	/// Supplies the random padding length for empty application-data records. The serializer owns
	/// it and disposes it.
	/// </summary>
	private readonly IRandomBytesGenerator randomBytesGenerator;

	private static readonly Func<DataBuffer<byte>, RecordType2, ProtocolVersion, TlsResult<RecordEnvelope>> createEnvelopeFunc = CreateEnvelope;

	private static readonly Func<RecordEnvelope, IRandomBytesGenerator, TlsResult<RecordFragment>> createFragmentFunc = CreateFragment;

	private static readonly Func<RecordFragment, Optional<HmacTransform>, IEpochSequenceSource, PacketWriter, TlsResult<RecordFragment>> writeFragmentFunc = WriteFragment;

	private static readonly Func<RecordFragment, DataBuffer<byte>, TlsResult<DataBuffer<byte>>> getRemainingDataFunc = GetRemainingData;

	public RecordSerializer2(IRandomBytesGenerator randomBytesGenerator)
	{
		if (randomBytesGenerator == null)
		{
			throw new ArgumentNullException("randomBytesGenerator");
		}
		this.randomBytesGenerator = randomBytesGenerator;
	}

	public TlsResult<SerializedRecord> WriteRecord(DataBuffer<byte> arraySegment, RecordType2 tlsContentType, Optional<HmacTransform> cipherSpecs, IEpochSequenceSource writeRecordCounter)
	{
		// Uses Tls12 as the version in plaintext record headers.
		return WriteRecord(arraySegment, tlsContentType, ProtocolVersion.Tls12, cipherSpecs, writeRecordCounter);
	}

	public TlsResult<SerializedRecord> WriteRecord(DataBuffer<byte> arraySegment, RecordType2 tlsContentType, ProtocolVersion tlsProtocolVersionForRecords, Optional<HmacTransform> cipherSpecs, IEpochSequenceSource writeRecordCounter)
	{
		TlsValueHelpers.ValidateContentType(tlsContentType);
		// Only application data may be sent with no payload. Any other type requires at least one
		// byte.
		if (arraySegment.IsEmpty && tlsContentType != RecordType2.ApplicationData)
		{
			throw new ArgumentException("rawData");
		}
		if ((ushort)tlsProtocolVersionForRecords == 0)
		{
			throw new ArgumentException("protocolVersionForRecords");
		}
		if (writeRecordCounter == null)
		{
			throw new ArgumentNullException("writeRecordCounter");
		}
		// Argument errors throw, but failures during serialization become an internal-error alert
		// result.
		try
		{
			return WriteRecordCore(arraySegment, tlsContentType, cipherSpecs, writeRecordCounter, tlsProtocolVersionForRecords);
		}
		catch (Exception ex)
		{
			return TlsAlert.InternalErrorAlert(ex);
		}
	}

	protected virtual TlsResult<SerializedRecord> WriteRecordCore(DataBuffer<byte> arraySegment, RecordType2 tlsContentType, Optional<HmacTransform> cipherSpecs, IEpochSequenceSource writeRecordCounter, ProtocolVersion tlsProtocolVersionForRecords)
	{
		// One record slot per 16384-byte chunk, plus one spare. Each slot holds a 16640-byte body
		// plus a 5-byte header. For 20000 bytes: num = 2, num2 = 2 × 16640 + 2 × 5 = 33290.
		int num = arraySegment.Count / 16384 + 1;
		int num2 = num * 16640 + num * 5;
		byte[] array = ArrayPool<byte>.Shared.Rent(num2);
		PacketWriter writer = new PacketWriter(array);
		TlsResult<DataBuffer<byte>> qq = ResultMonadExtensions.WrapResult(arraySegment);
		// The epoch is captured before writing so the amount it advances can be reported.
		ulong value = writeRecordCounter.Epoch;
		// A do-while loop, so empty application data still yields one record.
		do
		{
			qq = ResultMonadExtensions.SelectWith(
				ResultMonadExtensions.SelectWithThree(
					ResultMonadExtensions.SelectWith(createEnvelopeFunc(qq.Value, tlsContentType, tlsProtocolVersionForRecords), createFragmentFunc, randomBytesGenerator),
					writeFragmentFunc, cipherSpecs, writeRecordCounter, writer),
				getRemainingDataFunc, qq.Value);
			// The sequence advances after each record successfully written, before the next record
			// is encrypted.
			if (qq.HasValue)
			{
				writeRecordCounter.NextEpochSequence();
			}
		}
		while (qq.HasValue && !qq.Value.IsEmpty);
		// An error in any record discards the whole output and returns only the alert.
		if (!qq.HasValue)
		{
			return new TlsResult<SerializedRecord>(qq.Error);
		}
		return CreateSerializedTlsRecord(writeRecordCounter, writer, num2, array, value);
	}

	private static TlsResult<DataBuffer<byte>> GetRemainingData(RecordFragment fragment, DataBuffer<byte> arraySegment)
	{
		// Drops the bytes just written. For 20000 input bytes, the second pass sees 3616.
		return arraySegment.Slice(fragment.Record.Length);
	}

	private static void WriteRecordHeader(PacketWriter writer, RecordType2 tlsContentType, ProtocolVersion tlsProtocolVersion)
	{
		writer.WriteByte((byte)tlsContentType);
		writer.WriteUInt16((ushort)tlsProtocolVersion);
	}

	private static SerializedRecord CreateSerializedTlsRecord(IEpochSequenceSource writeRecordCounter, PacketWriter writer, int length, byte[] array, ulong beforeWriteRecordCounter)
	{
		// If the writer's Position ran past the rented array, the bytes come from
		// writer.ToDataBuffer(). Otherwise they are sliced from the rented array.
		DataBuffer<byte> arraySegment = writer.Position > array.Length ? writer.ToDataBuffer() : ArrayExtensions2.Slice(array, 0, writer.Position);
		// This epoch difference is what SerializedRecord exposes as SequenceNumber.
		ulong postBodyLength = writeRecordCounter.Epoch - beforeWriteRecordCounter;
		return new SerializedRecord(arraySegment, postBodyLength);
	}

	private static TlsResult<RecordFragment> WriteFragment(RecordFragment fragment, Optional<HmacTransform> cipherSpecs, IEpochSequenceSource writeRecordCounter, PacketWriter writer)
	{
		if (cipherSpecs.HasValue)
		{
			WriteTlsCipherTextRecord(fragment, cipherSpecs.GetValue(), writeRecordCounter, writer);
		}
		else
		{
			WriteTlsPlainTextRecord(fragment.Record, writer);
		}
		return fragment;
	}

	private static void WriteTlsPlainTextRecord(RecordEnvelope envelope, PacketWriter writer)
	{
		WriteRecordHeader(writer, envelope.ContentType, envelope.ProtocolVersion);
		writer.WriteUInt16(envelope.Length);
		PacketWriterExtensions.WriteBuffer(writer, envelope.Payload);
	}

	private static void WriteTlsCipherTextRecord(RecordFragment fragment, HmacTransform transform, IEpochSequenced writeRecordCounter, PacketWriter writer)
	{
		// The inner plaintext is sized EndOffset + 1 and filled with the payload, one content-type
		// byte, then Offset zero bytes.
		int innerLength = fragment.EndOffset + 1;
		DataBuffer<byte> innerPlainText = ArrayExtensions2.Slice(ArrayPool<byte>.Shared.Rent(innerLength), 0, innerLength);
		PacketWriter innerWriter = new PacketWriter(innerPlainText);
		PacketWriterExtensions.WriteBuffer(innerWriter, fragment.Payload);
		innerWriter.WriteByte((byte)fragment.ContentType);
		innerWriter.WriteZeros(fragment.Offset);
		transform.SetSequence(writeRecordCounter);
		// The on-wire length includes the tag. It feeds both the additional data and the header
		// length field, so the two agree.
		int length = innerPlainText.Count + (int)transform.TagSize;
		AeadAdditionalData2 additionalData = RecordSerializer.Encode(length, RecordType2.ApplicationData, transform.GetAdditionalDataWriter());
		transform.SetAdditionalData(additionalData);
		// The inner plaintext is encrypted in place in its rented buffer.
		transform.Transform(innerPlainText, innerPlainText);
		// Protected records always go out as application data with version Tls12. The real type
		// exists only inside the ciphertext.
		WriteRecordHeader(writer, RecordType2.ApplicationData, ProtocolVersion.Tls12);
		writer.WriteUInt16((ushort)length);
		PacketWriterExtensions.WriteBuffer(writer, innerPlainText);
		// The tag is written directly into the writer's buffer after the ciphertext, so that space
		// must exist first.
		EnsureTagCapacity(transform, writer);
		DataBuffer<byte> remaining = ReaderExtensions.ReadRemaining(writer);
		DataBuffer<byte> tagBuffer = remaining.Slice(0, (int)transform.TagSize);
		transform.WriteTag(new AuthenticationTag(tagBuffer));
		// WriteTag writes into the slice without moving the writer, so Position is advanced by
		// hand past the tag.
		writer.Position += (int)transform.TagSize;
		SegmentExtensions.ReleaseBuffer(innerPlainText);
	}

	private static void EnsureTagCapacity(HmacTransform transform, PacketWriter writer)
	{
		// When the tag would not fit, only RequestedCapacity is raised, by TagSize.
		if (writer.Capacity < writer.Position + (int)transform.TagSize)
		{
			writer.RequestedCapacity = writer.Capacity + (int)transform.TagSize;
		}
	}

	private static TlsResult<RecordFragment> CreateFragment(RecordEnvelope envelope, IRandomBytesGenerator randomBytesGenerator)
	{
		int paddingLength = 0;
		// Only an empty application-data record gets padding, with a length from
		// NextUInt32(4096u). All others get none.
		if (envelope.Payload.IsEmpty && envelope.ContentType == RecordType2.ApplicationData)
		{
			paddingLength = (int)randomBytesGenerator.NextUInt32(4096u);
		}
		return new RecordFragment(envelope, paddingLength);
	}

	private static TlsResult<RecordEnvelope> CreateEnvelope(DataBuffer<byte> arraySegment, RecordType2 tlsContentType, ProtocolVersion tlsProtocolVersion)
	{
		// Caps each record's payload at 16384 bytes.
		int length = Math.Min(arraySegment.Count, 16384);
		return new RecordEnvelope(tlsContentType, arraySegment.Slice(0, length), tlsProtocolVersion);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			randomBytesGenerator.Dispose();
		}
	}

	public void Dispose()
	{
		Dispose(true);
	}
}
