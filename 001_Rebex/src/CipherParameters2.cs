using System;

/// <summary>
/// TLS 1.3 protection of the records one side sends (RFC 8446 section 5.2): each TLSInnerPlaintext
/// is sealed with the AEAD cipher under the per-record nonce, the write IV XOR the record's sequence
/// number (section 5.3), with the record header as additional data.
/// </summary>
internal abstract class CipherParameters2 : IDisposable
{
	private byte[] iv;
	private byte[] nonce;
	private Segment<byte> additionalData;

	public abstract SequenceNumber TagLength { get; }

	/// <summary>
	/// The write IV of the traffic keys (client_write_iv or server_write_iv).
	/// </summary>
	public void Initialize(Segment<byte> writeIv)
	{
		iv = writeIv.ToArray();
		nonce = new byte[iv.Length];
	}

	/// <summary>
	/// Builds the nonce of the record the counter numbers: the 64-bit sequence number in network
	/// byte order, left-padded to the IV length, XORed with the IV.
	/// </summary>
	public void SetSequenceNumber(IRecordCounterSplit counter)
	{
		iv.CopyTo(nonce, 0);
		ulong sequenceNumber = counter.Current;
		for (int i = 0; i < 8; i++)
		{
			nonce[nonce.Length - 1 - i] ^= (byte)(sequenceNumber >> (8 * i));
		}
	}

	/// <summary>
	/// A writer for the additional data: the header of the protected record (RFC 8446 section 5.2).
	/// </summary>
	public BigEndianWriter GetNonceWriter() => new BigEndianWriter((Segment<byte>)new byte[5]);

	public void SetNonce(Segment<byte> additionalData)
	{
		this.additionalData = additionalData;
	}

	/// <summary>
	/// Seals the inner plaintext of input into output (of the same length) and keeps the tag for
	/// WriteTag.
	/// </summary>
	public abstract void Transform(Segment<byte> input, Segment<byte> output);

	/// <summary>
	/// Copies the tag of the last sealed record into the tag's bytes.
	/// </summary>
	public abstract void WriteTag(AuthenticationTag tag);

	protected byte[] Nonce => nonce;

	protected Segment<byte> AdditionalData => additionalData;

	public abstract void Dispose();
}
