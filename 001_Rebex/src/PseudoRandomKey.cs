/*
 * Carries the non-empty output of Hkdf.Extract. Hkdf.Expand accepts it only when IsKeyValid is
 * true, so a default instance is rejected there.
 */
using System;
using JetBrains.Annotations;

internal readonly struct PseudoRandomKey : IEquatable<PseudoRandomKey>
{
  [Sensitive]
  [CanBeNull]
  private readonly Segment<byte> _value;

  [Sensitive]
  private readonly bool _isValid;

  /// <summary>
  /// An empty segment throws ArgumentException, and the flag is set only after that check passes.
  /// </summary>
  public PseudoRandomKey([CanBeNull] Segment<byte> value)
  {
    if (value.IsEmpty)
    {
      throw new ArgumentException("key");
    }

    _value = value;
    _isValid = true;
  }

  [NotNull]
  public Segment<byte> PseudoRandomKeyBytes
  {
    get => _value;
  }

  public bool IsKeyValid
  {
    get => _isValid;
  }

  [Pure, AssertionMethod]
  public void EnsureKeyValid()
  {
    if (!IsKeyValid)
    {
      ThrowHelper.ThrowNotInitialized<PseudoRandomKey>();
    }
  }

  public bool Equals(PseudoRandomKey other)
  {
    return _value.Equals(other._value);
  }

  public override bool Equals(object obj)
  {
    return obj is PseudoRandomKey other && Equals(other);
  }

  public override int GetHashCode()
  {
    return _value.GetHashCode();
  }

  /// <summary>
  /// Returns the bytes without consulting the validity flag.
  /// </summary>
  public static implicit operator Segment<byte>(PseudoRandomKey prk)
  {
    return prk._value;
  }
}
