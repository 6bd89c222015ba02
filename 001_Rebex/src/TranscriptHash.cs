/*
 * Wraps a transcript hash whose length must equal the output size of its hashing algorithm. It
 * converts to a plain segment, or to ValidatedBytes for use as derivation context, checking the
 * constructor-set flag first. Equality and hashing look only at the bytes, so the algorithm id
 * does not affect them.
 */
using System;
using JetBrains.Annotations;
using Rebex.Security.Cryptography;

internal readonly struct TranscriptHash : IEquatable<TranscriptHash>
{
  [Sensitive]
  [CanBeNull]
  private readonly Segment<byte> _value;

  [Sensitive]
  [CanBeNull]
  private readonly HashingAlgorithmId _hashingAlgorithm;

  [Sensitive]
  private readonly bool _isValid;

  /// <summary>
  /// For example, 32 bytes pass only if the algorithm's ToHashSettings value is 32.
  /// </summary>
  public TranscriptHash([NotNull] Segment<byte> value, HashingAlgorithmId hashingAlgorithm)
  {
    if (value.Length != (int)HashingAlgorithmIdExtensions.ToHashSettings(hashingAlgorithm))
    {
      throw new ArgumentException("hash");
    }

    _value = value;
    _isValid = true;
    _hashingAlgorithm = hashingAlgorithm;
  }

  public Segment<byte> HashBytes
  {
    get => _value;
  }

  public int HashSize
  {
    get => HashBytes.Length;
  }

  public bool IsHashValid
  {
    get => _isValid;
  }

  public HashingAlgorithmId HashAlgorithm
  {
    get => _hashingAlgorithm;
  }

  [Pure, AssertionMethod]
  public void EnsureHashValid()
  {
    if (!IsHashValid)
    {
      ThrowHelper.ThrowNotInitialized<ValidatedBytes>();
    }
  }

  public bool Equals(TranscriptHash other)
  {
    return HashBytes.Equals(other.HashBytes);
  }

  public override bool Equals(object obj)
  {
    return obj is TranscriptHash other && Equals(other);
  }

  public override int GetHashCode()
  {
    return HashBytes.GetHashCode();
  }

  public static implicit operator Segment<byte>(TranscriptHash messagesHash)
  {
    messagesHash.EnsureHashValid();
    return messagesHash.HashBytes;
  }

  /// <summary>
  /// SecretDerivation.DeriveSecret passes the hash as its context in this form.
  /// </summary>
  public static implicit operator ValidatedBytes(TranscriptHash messagesHash)
  {
    messagesHash.EnsureHashValid();
    return new ValidatedBytes(messagesHash.HashBytes);
  }
}
