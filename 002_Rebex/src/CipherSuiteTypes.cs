/*
 * Value types for AEAD record protection: a tag-length and key-length wrapper that both convert
 * implicitly to int, an authentication tag that validates its size on construction, and a key
 * descriptor built either from key info or from a password.
 */
using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Each constructor sets exactly one of KeyInfo or Password and leaves the other at its default.
/// IsEncrypted and UsesSymmetricKey are always opposites.
/// </summary>
internal class AsymmetricKeyDescriptor2
{
	public bool IsEncrypted { get; private set; }

	public AsymmetricKeyAlgorithmId Algorithm { get; private set; }

	public NamedCurve Password { get; private set; }

	public DhParameters KeyInfo { get; private set; }

	public bool UsesSymmetricKey { get; private set; }

	public AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId algorithm, DhParameters keyInfo)
	{
		Algorithm = algorithm;
		KeyInfo = keyInfo;
		IsEncrypted = false;
		UsesSymmetricKey = true;
	}

	public AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId algorithm, NamedCurve password)
	{
		Algorithm = algorithm;
		Password = password;
		IsEncrypted = true;
		UsesSymmetricKey = false;
	}
}

internal readonly struct AuthenticationTag : IEquatable<AuthenticationTag>
{
	[Persisted]
	private readonly DataBuffer<byte> value;

	[Persisted]
	private readonly TagLength length;

	/// <summary>
	/// True only when a constructor ran. A default(AuthenticationTag) has false here and cannot be
	/// converted to bytes.
	/// </summary>
	[Persisted]
	private readonly bool isVerified;

	public bool IsVerified => isVerified;

	public DataBuffer<byte> Bytes => value;

	public TagLength Length => length;

	/// <exception cref="ArgumentException">Thrown when <paramref name="value"/> is the wrong size.</exception>
	public AuthenticationTag(DataBuffer<byte> value, TagLength length)
	{
		// For example, TagLength(16) accepts only a 16-byte buffer; any other size throws.
		if (value.Length != (int)length)
		{
			throw new ArgumentException("value");
		}
		this.value = value.Memorize();
		this.length = length;
		isVerified = true;
	}

	/// <summary>
	/// The length is taken from the buffer itself, so the size check always passes.
	/// </summary>
	public AuthenticationTag(DataBuffer<byte> value) : this(value, new TagLength(value.Length))
	{
	}

	public void ThrowIfNotVerified()
	{
		if (!IsVerified)
		{
			ExceptionHelper.ThrowInvalidState<AuthenticationTag>();
		}
	}

	public static implicit operator DataBuffer<byte>(AuthenticationTag authTag)
	{
		// Throws for a default instance rather than returning an unset buffer.
		authTag.ThrowIfNotVerified();
		return authTag.Bytes;
	}

	/// <summary>
	/// isVerified is not compared, so equality rests only on bytes and length.
	/// </summary>
	public bool Equals(AuthenticationTag other) => value.Equals(other.value) && length.Equals(other.length);

	public override bool Equals(object obj) => obj is AuthenticationTag other && Equals(other);

	/// <summary>
	/// Multiplication binds tighter than XOR, giving (value hash × 397) ^ length; overflow wraps in
	/// an unchecked context.
	/// </summary>
	public override int GetHashCode() => value.GetHashCode() * 397 ^ length.GetHashCode();
}

internal readonly struct TagLength : IEquatable<TagLength>
{
	/// <summary>
	/// Bytes
	/// </summary>
	public int Length { get; }

	public TagLength(int value)
	{
		// The struct is cleared first so that the property can be assigned.
		this = default;
		Length = value;
	}

	public static implicit operator int(TagLength @this) => @this.Length;

	public bool Equals(TagLength other) => Length == other.Length;

	public override bool Equals(object obj) => obj is TagLength other && Equals(other);

	public override int GetHashCode() => Length;
}

internal readonly struct KeyLength : IEquatable<KeyLength>
{
	public int Value { get; }

	public static implicit operator int(KeyLength @this) => @this.Value;

	public KeyLength(int value)
	{
		this = default;
		Value = value;
	}

	public bool Equals(KeyLength other) => Value == other.Value;

	public override bool Equals(object obj) => obj is KeyLength other && Equals(other);

	public override int GetHashCode() => Value;
}
