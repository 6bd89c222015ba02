using System;
using System.Security.Cryptography;
using Rebex.Net;

/// <summary>
/// Protection of the records of one direction with a block cipher and a MAC (RFC 5246 section
/// 6.2.3.2): the MAC covers the 64-bit sequence number, the record header and the plaintext.
/// </summary>
internal abstract class RecordCipherBase
{
	private readonly IHashAlgorithm mac;
	private readonly byte[] sequence = new byte[8];
	private long sequenceNumber;

	protected readonly TlsVersion version;

	protected RecordCipherBase(IHashAlgorithm mac, TlsProtocol protocol)
	{
		this.mac = mac;
		version = (TlsVersion)(int)protocol;
	}

	public abstract ICryptoTransform Transform { get; }

	/// <summary>
	/// Decrypts the record in place, checks its padding and MAC and returns the end offset of the
	/// plaintext.
	/// </summary>
	public virtual int DecryptBlockRecord(byte[] buffer, int length) => throw new NotSupportedException();

	public virtual void ReleaseBlockCipher()
	{
		DisposeMac();
	}

	/// <summary>
	/// The MAC of the record that starts at offset (header with the plaintext length, then the
	/// plaintext) under the current sequence number.
	/// </summary>
	protected byte[] ComputeMac(byte[] buffer, int offset, int length)
	{
		ArrayCopier.WriteInt64(sequence, 0, sequenceNumber);
		mac.Reset();
		mac.Update(sequence, 0, sequence.Length);
		mac.Update(buffer, offset, length);
		return mac.ComputeHash();
	}

	/// <summary>
	/// Moves on to the next record's sequence number.
	/// </summary>
	protected void IncrementSequenceNumber()
	{
		sequenceNumber++;
	}

	protected void DisposeMac()
	{
		mac.Dispose();
	}
}
