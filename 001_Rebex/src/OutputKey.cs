/*
 * Holds the non-empty byte result of Hkdf.Expand. It has no validity flag, so a default instance
 * passes through OutputKeyBytes and the implicit conversion unchecked, and equality compares only
 * the bytes.
 */
using System;
using JetBrains.Annotations;

internal readonly struct OutputKey : IEquatable<OutputKey>
{
  [Sensitive]
  [CanBeNull]
  private readonly Segment<byte> @value;

  public OutputKey(Segment<byte> value)
  {
    if (value.IsEmpty)
    {
      throw new ArgumentNullException("key");
    }

    this.@value = value;
  }

  [NotNull]
  public Segment<byte> OutputKeyBytes
  {
    get => @value;
  }

  public bool Equals(OutputKey other)
  {
    return @value.Equals(other.@value);
  }

  public override bool Equals(object obj)
  {
    return obj is OutputKey other && Equals(other);
  }

  public override int GetHashCode()
  {
    return @value.GetHashCode();
  }

  public static implicit operator Segment<byte>(OutputKey ikm)
  {
    return ikm.@value;
  }
}
