using System;

/// <summary>
/// PSK binder entry (https://tools.ietf.org/html/rfc8446#section-4.2.11).
/// </summary>
internal struct BinderResult : IEquatable<BinderResult>
{
  [Sensitive]
  private Boolean isInitialized;

  [Sensitive]
  private Segment<Byte> value;

  /// <summary>
  /// Initializes a new instance of the <see cref="BinderResult" /> struct.
  /// </summary>
  /// <param name="value">The PSK binder hash (finished MAC).</param>
  /// <exception cref="ArgumentException">
  /// value is uninitialized or its length is not between 32 bytes and 255 bytes
  /// </exception>
  public BinderResult(Segment<Byte> value) : this()
  {
    //https://tools.ietf.org/html/rfc8446#section-4.2.11 : opaque PskBinderEntry<32..255>;
    if(value.IsUninitialized || value.Count < 32 || value.Count > 255)
      throw new ArgumentException(nameof(value));

    // Only this constructor sets the flag; a default value fails the assertion in GetWireLength
    // and WriteTo.
    this.value = value;
    isInitialized = true;
  }

  /// <summary>
  /// Gets the PSK binder hash (finished MAC).
  /// </summary>
  public Segment<Byte> Value
  {
    get { return value; }
  }

  /// <summary>
  /// Gets a value indicating whether this instance is initialized.
  /// </summary>
  public Boolean IsInitialized
  {
    get { return isInitialized; }
  }

  /// <summary>
  /// Determines whether the specified instance is equal to this instance.
  /// </summary>
  /// <param name="other">The instance to compare.</param>
  /// <returns><c>true</c> if the values are equal.</returns>
  public Boolean Equals(BinderResult other)
  {
    return Value.Equals(other.Value);
  }

  /// <summary>
  /// Determines whether the specified object is equal to this instance.
  /// </summary>
  /// <param name="obj">The object to compare.</param>
  /// <returns><c>true</c> if the object is an equal <see cref="BinderResult" />.</returns>
  public override Boolean Equals(Object obj)
  {
    if(obj == null)
      return false;

    return obj is BinderResult && Equals((BinderResult)obj);
  }

  /// <summary>
  /// Returns a hash code for this instance.
  /// </summary>
  /// <returns>A hash code for this instance.</returns>
  public override Int32 GetHashCode()
  {
    return Value.GetHashCode();
  }

  /// <summary>
  /// Gets the length of the serialized binder.
  /// </summary>
  /// <returns>Serialized binder size; in bytes.</returns>
  public Int32 GetWireLength()
  {
    EnsureIsValidInstance();

    // Example: a 32-byte value takes 1 + 32 = 33 bytes on the wire.
    return sizeof(Byte) + Value.Count;
  }

  /// <summary>
  /// Serializes the binder into a specified structured binary data stream.
  /// </summary>
  /// <param name="packetStream">Stream for binary data.</param>
  public void WriteTo(BigEndianWriter packetStream)
  {
    if(packetStream == null)
      throw new ArgumentNullException(nameof(packetStream));

    EnsureIsValidInstance();

    // The cast cannot truncate, because the constructor limits Count to 255.
    packetStream.WriteByte((Byte)value.Count);
    PacketWriteExtensions.WriteSegments(packetStream, value);
  }

  /// <summary>
  /// Deserializes the binder from a specified structured binary data stream.
  /// </summary>
  /// <param name="bigEndianDataReader">Data stream for binary data.</param>
  /// <returns>Deserialized binder.</returns>
  public static BinderResult Read(BigEndianReader bigEndianDataReader)
  {
    if(bigEndianDataReader == null)
      throw new ArgumentNullException(nameof(bigEndianDataReader));

    // A length read below 32 makes the constructor throw ArgumentException, not DecodeException.
    var length = bigEndianDataReader.ReadByte();

    return new BinderResult(bigEndianDataReader.ReadBytes(length));
  }

  /// <summary>
  /// Ensures the instance is valid.
  /// </summary>
  private void EnsureIsValidInstance()
  {
    if(!IsInitialized)
      ThrowHelper.NeverExecutedAssertionFail<BinderResult>();
  }
}
