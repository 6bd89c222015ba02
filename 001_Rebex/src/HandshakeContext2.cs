using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// The transcript hash of a TLS 1.3 handshake (RFC 8446 section 4.4.1): the running hash of the
/// handshake messages in the order they were sent and received, readable at any point without
/// ending it.
/// </summary>
internal sealed class HandshakeContext2 : IDisposable
{
	private readonly HashingAlgorithmId algorithm;
	private readonly HashAlgorithm2 hashSize;
	private IncrementalHash hash;

	public HandshakeContext2(HashingAlgorithmId algorithm)
	{
		int? size = HashProvider.GetHashSize(algorithm);
		if (size == null)
			throw new ArgumentException("Unsupported hash algorithm.", nameof(algorithm));

		this.algorithm = algorithm;
		hashSize = new HashAlgorithm2(size.Value);
		hash = IncrementalHash.CreateHash(HashProvider.GetName(algorithm));
	}

	public HashingAlgorithmId HashAlgorithmId => algorithm;

	public HashingAlgorithmId HashAlgorithm => algorithm;

	/// <summary>The length of the hash in bytes.</summary>
	public HashAlgorithm2 HashSize => hashSize;

	public HashAlgorithm2 HashLength => hashSize;

	/// <summary>Adds a handshake message (its header and body as sent) to the transcript.</summary>
	public void Update(Segment<byte> message)
	{
		EnsureNotDisposed();
		if (message.Count > 0)
			hash.AppendData(message.Array, message.Offset, message.Count);
	}

	public void AddToTranscript(Segment<byte> message) => Update(message);

	/// <summary>The hash of the messages added so far.</summary>
	public Segment<byte> Hash
	{
		get
		{
			EnsureNotDisposed();
			return hash.GetCurrentHash();
		}
	}

	public TranscriptHash TranscriptHash => new TranscriptHash(Hash, algorithm);

	/// <summary>The hash of no messages, Transcript-Hash("") of the key schedule's Derive-Secret.</summary>
	public TranscriptHash EmptyHash => ComputeHash(Segment<byte>.Empty);

	/// <summary>The hash of the given bytes alone, apart from the transcript.</summary>
	public TranscriptHash ComputeHash(Segment<byte> data)
	{
		EnsureNotDisposed();
		using (IncrementalHash single = IncrementalHash.CreateHash(HashProvider.GetName(algorithm)))
		{
			if (data.Count > 0)
				single.AppendData(data.Array, data.Offset, data.Count);
			return new TranscriptHash(single.GetHashAndReset(), algorithm);
		}
	}

	private void EnsureNotDisposed()
	{
		if (hash == null)
			throw new ObjectDisposedException(GetType().Name);
	}

	public void Dispose()
	{
		if (hash != null)
		{
			hash.Dispose();
			hash = null;
		}
	}
}
