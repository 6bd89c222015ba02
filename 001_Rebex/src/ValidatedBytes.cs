/*
 * Marks a byte segment as deliberately supplied. The constructor accepts any segment, including an
 * empty one, and only a default instance fails the check in the implicit conversion to a segment.
 */
using System;
using JetBrains.Annotations;

internal readonly struct ValidatedBytes : IEquatable<ValidatedBytes>
{
  [Sensitive]
  [CanBeNull]
  private readonly Segment<byte> @value;

  [Sensitive]
  private readonly bool @isValid;

  public bool IsValid
  {
    get => @isValid;
  }

  public ValidatedBytes(Segment<byte> value)
  {
    this.@value = value;
    this.@isValid = true;
  }

  [NotNull]
  public Segment<byte> Bytes
  {
    get => @value;
  }

  public bool Equals(ValidatedBytes other)
  {
    // Equality ignores the flag and compares only the bytes.
    return @value.Equals(other.@value);
  }

  public override bool Equals(object obj)
  {
    return obj is ValidatedBytes other && Equals(other);
  }

  public override int GetHashCode()
  {
    return @value.GetHashCode();
  }

  public static implicit operator Segment<byte>([NotNull] ValidatedBytes context)
  {
    if (!context.IsValid)
    {
      ThrowHelper.ThrowNotInitialized<ValidatedBytes>();
    }

    return context.Bytes;
  }
}
