/*
 * Binds a secret to the hash algorithm whose integer value must equal its byte length, and gives
 * it out as a Secret or a byte segment once the constructor-set flag confirms initialization. A
 * default(ClientSecret) fails that check, so converting it throws instead of exposing unset
 * fields.
 */
using System;
using JetBrains.Annotations;

internal readonly struct ClientSecret : IEquatable<ClientSecret>
{
  [Sensitive]
  [CanBeNull]
  private readonly Secret @secret;

  [Sensitive]
  [CanBeNull]
  private readonly HashAlgorithm2 @hashSize;

  [Sensitive]
  private readonly bool @isValid;

  public bool IsClientValid
  {
    get => @isValid;
  }

  /// <summary>
  /// Both arguments are validated first; then a length mismatch, such as 48 secret bytes against a
  /// value of 32, throws ArgumentException.
  /// </summary>
  public ClientSecret(Secret secret, HashAlgorithm2 hashSize)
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
  public void EnsureClientValid()
  {
    if (!IsClientValid)
    {
      ThrowHelper.ThrowNotInitialized<ClientSecret>();
    }
  }

  /// <summary>
  /// Unlike the conversions, this getter does not consult the validity flag.
  /// </summary>
  [NotNull]
  public Segment<byte> ClientBytes
  {
    get => @secret.Bytes;
  }

  [NotNull]
  public HashAlgorithm2 ClientSecretSize
  {
    get => @hashSize;
  }

  public bool Equals(ClientSecret other)
  {
    return @secret.Equals(other.@secret) && @hashSize.Equals(other.@hashSize);
  }

  public override bool Equals(object obj)
  {
    return obj is ClientSecret other && Equals(other);
  }

  public override int GetHashCode()
  {
    return (@secret.GetHashCode() * 397) ^ @hashSize.GetHashCode();
  }

  public override string ToString()
  {
    return StringFormatter.Invariant("ClientSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { @hashSize, @secret });
  }

  public static implicit operator Secret([NotNull] ClientSecret clientSecret)
  {
    clientSecret.EnsureClientValid();
    return clientSecret.@secret;
  }

  public static implicit operator Segment<byte>([NotNull] ClientSecret clientSecret)
  {
    clientSecret.EnsureClientValid();
    return clientSecret.ClientBytes;
  }
}
