using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents a hash of the handshake messages.
/// </summary>
internal struct TranscriptHash : IEquatable<TranscriptHash>
{
	/// <summary>
	/// Hash bytes.
	/// </summary>
	public DataBuffer<byte> HashBytes => _hash;

	/// <summary>
	/// Hash size in bytes.
	/// </summary>
	public int HashSize => HashBytes.Count;

	/// <summary>
	/// True if the instance was created through a constructor, else false.
	/// </summary>
	public bool IsValid => _valid;

	/// <summary>
	/// Hashing algorithm.
	/// </summary>
	public HashingAlgorithmId Algorithm => _algorithm;

	/// <summary>
	/// Constructs instance of <see cref="TranscriptHash"/>.
	/// </summary>
	/// <param name="hash">Hash of the messages.</param>
	/// <param name="algorithm">Hashing algorithm.</param>
	public TranscriptHash(DataBuffer<byte> hash, HashingAlgorithmId algorithm)
	{
		this = default;

		// The hash must match the algorithm's output size, for example 32 bytes for a 32-byte
		// descriptor, so a mismatched digest cannot enter the key schedule.
		if (hash.Count != (int)HashAlgorithmCache.ToHashDescriptor(algorithm))
		{
			throw new ArgumentException(nameof(hash));
		}

		_hash = hash;
		_algorithm = algorithm;
		// Set last; a length mismatch throws first and leaves the instance invalid.
		_valid = true;
	}

	/// <summary>
	/// Explicitly validates instance of <see cref="TranscriptHash"/>.
	/// </summary>
	public void EnsureValid()
	{
		if (!IsValid)
		{
			ExceptionHelper.ThrowInvalidState<TranscriptHash>();
		}
	}

	#region IEquatable

	/// <summary>
	/// Compares bytes only; two equal digests labelled with different algorithms compare as equal.
	/// </summary>
	public bool Equals(TranscriptHash other) => HashBytes.Equals(other.HashBytes);

	public override bool Equals(object obj)
	{
		if (!(obj is TranscriptHash))
		{
			return false;
		}

		return Equals((TranscriptHash)obj);
	}

	public override int GetHashCode() => HashBytes.GetHashCode();

	#endregion

	public static implicit operator DataBuffer<byte>(TranscriptHash messagesHash)
	{
		messagesHash.EnsureValid();
		return messagesHash.HashBytes;
	}

	/// <summary>
	/// Validated first, so only a constructed transcript hash can become HKDF context.
	/// </summary>
	public static implicit operator HandshakeContext(TranscriptHash messagesHash)
	{
		messagesHash.EnsureValid();
		return new HandshakeContext(messagesHash.HashBytes);
	}

	[Persisted]
	private DataBuffer<byte> _hash;
	[Persisted]
	private HashingAlgorithmId _algorithm;
	[Persisted]
	private bool _valid;
}
