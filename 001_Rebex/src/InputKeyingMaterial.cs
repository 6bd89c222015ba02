/*
 * Wraps the input keying material fed to Hkdf.Extract. The constructor rejects an empty segment,
 * and equality and hashing depend only on the bytes.
 */
using System;
using JetBrains.Annotations;

internal readonly struct InputKeyingMaterial : IEquatable<InputKeyingMaterial>
{
  [Sensitive]
  private readonly bool @isValid;

  [Sensitive]
  [CanBeNull]
  private readonly Segment<byte> @value;

  public bool IsKeyMaterialValid
  {
    get => @isValid;
  }

  public InputKeyingMaterial([NotNull] Segment<byte> value)
  {
    if (value.IsEmpty)
    {
      throw new ArgumentNullException("key");
    }

    this.@value = value;
    @isValid = true;
  }

  [NotNull]
  public Segment<byte> KeyMaterial
  {
    get => @value;
  }

  public bool Equals(InputKeyingMaterial other)
  {
    return @value.Equals(other.@value);
  }

  public override bool Equals(object obj)
  {
    return obj is InputKeyingMaterial other && Equals(other);
  }

  public override int GetHashCode()
  {
    return @value.GetHashCode();
  }

  /// <summary>
  /// This conversion does not consult the validity flag, so a default instance converts without
  /// throwing.
  /// </summary>
  public static implicit operator Segment<byte>(InputKeyingMaterial ikm)
  {
    return ikm.@value;
  }
}
