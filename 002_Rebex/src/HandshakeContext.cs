/*
 * Wraps the byte string used as the HKDF context. Only the constructor marks an instance valid, so
 * the conversion to a buffer rejects a default instance. TranscriptHash converts into this type,
 * and SecretDerivation reads its bytes.
 */
using System;
using HkdfContextValue = DataBuffer<byte>;

/// <summary>
/// Context value used when deriving a secret.
/// </summary>
internal struct HandshakeContext : IEquatable<HandshakeContext>
{
	/// <summary>
	/// Is instace valid?
	/// </summary>
	public bool IsValid => _initialized;

	public HkdfContextValue ContextBytes => _contextValue;

	public HandshakeContext(HkdfContextValue contextValue)
	{
		// Clearing the struct first gives every field a value before the two fields below are set.
		this = default;

		_contextValue = contextValue;
		_initialized = true;
	}

	#region IEquatable

	public bool Equals(HandshakeContext other) => ContextBytes.Equals(other.ContextBytes);

	public override bool Equals(object obj)
	{
		if (!(obj is HandshakeContext))
		{
			return false;
		}

		return Equals((HandshakeContext)obj);
	}

	public override int GetHashCode() => ContextBytes.GetHashCode();

	#endregion

	public static implicit operator DataBuffer<byte>(HandshakeContext context)
	{
		if (!context.IsValid)
		{
			ExceptionHelper.ThrowInvalidState<HandshakeContext>();
		}

		return context.ContextBytes;
	}

	[Persisted]
	private HkdfContextValue _contextValue;
	[Persisted]
	private bool _initialized;
}
