/*
 * Bundles the inputs for one secret derivation: key, nonce, header or transcript material, output
 * length and hash provider. KeyFactory reads Material for CreateEncryptor, and Header with Length
 * for CreateAeadEncryptor. Every value is fixed at construction.
 */
using System;
using Rebex.Security.Cryptography;

internal class CipherParameters3
{
	[Sensitive]
	private TranscriptHash material;
	[Sensitive]
	private Secret key;
	[Sensitive]
	private ProtocolLabel nonce;
	[Sensitive]
	private ValidatedBytes header;
	private int length;
	private HashProvider hash;

	public CipherParameters3(Secret key, ProtocolLabel nonce, ValidatedBytes header, int length, HashProvider hash)
	{
		// Zero is accepted; only negative lengths are rejected.
		if (length < 0)
		{
			throw new ArgumentOutOfRangeException("length");
		}

		this.key = key;
		this.nonce = nonce;
		this.header = header;
		Length = length;
		Hash = hash;
	}

	public CipherParameters3(Secret key, ProtocolLabel nonce, TranscriptHash material, HashProvider hash)
		: this(key, nonce, (ValidatedBytes)material, 0, hash)
	{
		material.EnsureHashValid();
		this.material = material;
	}

	public Secret Key
	{
		get => this.key;
	}

	public ProtocolLabel Nonce
	{
		get => this.nonce;
	}

	public ValidatedBytes Header
	{
		get => this.header;
	}

	public int Length
	{
		get => this.length;
		private set => this.length = value;
	}

	public HashProvider Hash
	{
		get => this.hash;
		private set => this.hash = value;
	}

	/// <summary>
	/// Only the transcript constructor sets this; the other constructor leaves it at its default.
	/// </summary>
	public TranscriptHash Material
	{
		get => this.material;
	}
}
