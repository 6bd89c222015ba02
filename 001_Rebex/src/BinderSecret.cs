/*
 * Pairs a secret with the hash algorithm whose output size it must match, and hands the secret out
 * as a Secret or a raw byte segment only after checking that it was built through the constructor.
 * A default instance keeps the validity flag false, so both implicit conversions throw instead of
 * yielding unset fields.
 */
using System;
using JetBrains.Annotations;

internal readonly struct BinderSecret : IEquatable<BinderSecret>
{
  [Sensitive]
  [CanBeNull]
  private readonly Secret @secret;

  [Sensitive]
  [CanBeNull]
  private readonly HashAlgorithm2 @hashSize;

  [Sensitive]
  private readonly bool @isValid;

  public bool IsBinderValid
  {
    get => @isValid;
  }

  /// <summary>
  /// Rejects a secret whose byte length differs from the integer value of hashSize; for example, a
  /// 32-byte secret paired with an algorithm whose value is 48 throws ArgumentException.
  /// </summary>
  public BinderSecret(Secret secret, HashAlgorithm2 hashSize)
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

  [Pure, AssertionMethod]
  public void EnsureBinderValid()
  {
    if (!IsBinderValid)
    {
      ThrowHelper.ThrowNotInitialized<BinderSecret>();
    }
  }

  /// <summary>
  /// Reads the bytes without the validity check that the implicit conversions perform.
  /// </summary>
  [NotNull]
  public Segment<byte> BinderBytes
  {
    get => @secret.Bytes;
  }

  [NotNull]
  public HashAlgorithm2 BinderSecretSize
  {
    get => @hashSize;
  }

  public bool Equals(BinderSecret other)
  {
    return @secret.Equals(other.@secret) && @hashSize.Equals(other.@hashSize);
  }

  public override bool Equals(object obj)
  {
    return obj is BinderSecret other && Equals(other);
  }

  public override int GetHashCode()
  {
    return (@secret.GetHashCode() * 397) ^ @hashSize.GetHashCode();
  }

  public override string ToString()
  {
    return StringFormatter.Invariant("BinderSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { @hashSize, @secret });
  }

  public static implicit operator Secret([NotNull] BinderSecret binderSecret)
  {
    binderSecret.EnsureBinderValid();
    return binderSecret.@secret;
  }

  public static implicit operator Segment<byte>([NotNull] BinderSecret binderSecret)
  {
    binderSecret.EnsureBinderValid();
    return binderSecret.BinderBytes;
  }
}
