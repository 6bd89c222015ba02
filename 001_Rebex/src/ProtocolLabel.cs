/*
 * Holds a protocol label string together with its ASCII bytes, obtained through a memoized
 * converter so that repeated labels reuse the cached result. Equality compares the raw strings,
 * while the conversion to bytes first checks that the label was constructed.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using Rebex.Utils.Functional;

internal readonly struct ProtocolLabel : IEquatable<ProtocolLabel>
{
  /// <summary>
  /// Static and shared by every instance, keyed by the label string.
  /// </summary>
  private static readonly Func<string, Segment<byte>> ValueProvider = FuncUtils.Memoize<Segment<byte>, string>(GetLabelBytes);

  [Sensitive]
  [CanBeNull]
  private readonly string _rawLabel;

  [Sensitive]
  [CanBeNull]
  private readonly Segment<byte> _value;

  [Sensitive]
  private readonly bool _isValid;

  public bool IsLabelValid
  {
    get => _isValid;
  }

  /// <summary>
  /// Only null is rejected; an empty string produces a zero-length byte segment.
  /// </summary>
  public ProtocolLabel([NotNull] string rawLabel)
  {
    if (rawLabel == null)
    {
      throw new ArgumentNullException(nameof(rawLabel));
    }

    _rawLabel = rawLabel;
    _value = ValueProvider(rawLabel);
    _isValid = true;
  }

  [NotNull]
  public Segment<byte> LabelBytes
  {
    get => _value;
  }

  [NotNull]
  public string RawLabel
  {
    // A default instance has no string, so it reports "<Null>", which also makes two default
    // instances compare equal.
    get => _rawLabel ?? "<Null>";
  }

  public static implicit operator Segment<byte>(ProtocolLabel label)
  {
    label.EnsureLabelValid();
    return label.LabelBytes;
  }

  public bool Equals(ProtocolLabel other)
  {
    return RawLabel.Equals(other.RawLabel);
  }

  public override bool Equals(object obj)
  {
    return obj is ProtocolLabel other && Equals(other);
  }

  public override int GetHashCode()
  {
    return _value.GetHashCode();
  }

  [Pure, AssertionMethod]
  public void EnsureLabelValid()
  {
    if (!IsLabelValid)
    {
      ThrowHelper.ThrowNotInitialized<ProtocolLabel>();
    }
  }

  private static Segment<byte> GetLabelBytes(string value)
  {
    // Encoding.ASCII replaces any character outside 0–127 with '?'.
    return (Segment<byte>)Encoding.ASCII.GetBytes(value);
  }

  public override string ToString()
  {
    return StringFormatter.Invariant("IsValid: {0}, RawLabel: {1}, Value: {2}", new object[] { IsLabelValid, RawLabel, LabelBytes });
  }
}
