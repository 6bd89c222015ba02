/*
 * Wraps a secret together with the hash algorithm whose integer value must equal its length, with
 * a flag that only the constructor sets and that the implicit conversions check before handing out
 * the secret. Create is the path that builds the value itself, a zero-filled buffer of the hash
 * length, instead of taking it from a caller.
 */
using System;
using JetBrains.Annotations;

internal readonly struct PreBaseSecret : IEquatable<PreBaseSecret>
{
  [Sensitive]
  [CanBeNull]
  private readonly Secret @secret;

  [Sensitive]
  [CanBeNull]
  private readonly HashAlgorithm2 @hashSize;

  [Sensitive]
  private readonly bool @isValid;

  public bool IsPreBaseValid
  {
    get => @isValid;
  }

  public PreBaseSecret(Secret secret, HashAlgorithm2 hashSize)
  {
    secret.EnsureValid();
    hashSize.EnsureValid();

    if (secret.Bytes.Length != (int)hashSize)
    {
      throw new ArgumentException(nameof(secret));
    }

    this.@secret = secret;
    this.@hashSize = hashSize;
    this.@isValid = true;
  }

  /// <summary>
  /// Allocates (int)size zero bytes, so the constructor's length check always passes; a size of 48
  /// yields a 48-byte zero secret.
  /// </summary>
  [NotNull]
  public static PreBaseSecret Create([NotNull] HashAlgorithm2 size)
  {
    var value = new byte[(int)size];
    var zero = new Secret((Segment<byte>)value);

    return new PreBaseSecret(zero, size);
  }

  [Pure, AssertionMethod]
  public void EnsurePreBaseValid()
  {
    if (!IsPreBaseValid)
    {
      ThrowHelper.ThrowNotInitialized<PreBaseSecret>();
    }
  }

  [NotNull]
  public Segment<byte> PreBaseBytes
  {
    get => @secret.Bytes;
  }

  [NotNull]
  public HashAlgorithm2 PreBaseSize
  {
    get => @hashSize;
  }

  public bool Equals(PreBaseSecret other)
  {
    return @secret.Equals(other.@secret) && @hashSize.Equals(other.@hashSize);
  }

  public override bool Equals(object obj)
  {
    return obj is PreBaseSecret other && Equals(other);
  }

  public override int GetHashCode()
  {
    return (@secret.GetHashCode() * 397) ^ @hashSize.GetHashCode();
  }

  public override string ToString()
  {
    return StringFormatter.Invariant("PreBaseSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { @hashSize, @secret });
  }

  /// <summary>
  /// The flag check makes a default(PreBaseSecret) throw here instead of returning its unset field.
  /// </summary>
  public static implicit operator Secret([NotNull] PreBaseSecret preBaseSecret)
  {
    preBaseSecret.EnsurePreBaseValid();
    return preBaseSecret.@secret;
  }

  public static implicit operator Segment<byte>([NotNull] PreBaseSecret preBaseSecret)
  {
    preBaseSecret.EnsurePreBaseValid();
    return preBaseSecret.PreBaseBytes;
  }
}
