using System;

/// <summary>
/// Represents offered identities and corresponding value binders.
/// </summary>
internal struct OfferedPsks : IEquatable<OfferedPsks>
{
  /// <summary>
  /// Message used when the identity and binder counts differ.
  /// </summary>
  public const String LengthMismatchMessage = "Identities and binders should have same length.";

  [Sensitive]
  private Segment<PskIdentity> identities;

  [Sensitive]
  private Segment<BinderResult> binders;

  [Sensitive]
  private Boolean isValidInstance;

  /// <summary>
  /// Initializes a new instance of the <see cref="OfferedPsks" /> struct.
  /// </summary>
  /// <param name="identities">The offered PSK identities.</param>
  /// <param name="binders">The corresponding PSK binders.</param>
  /// <exception cref="ArgumentException">
  /// Identities or binders are uninitialized or contain an uninitialized item,
  /// or
  /// identities and binders should have same length.
  /// </exception>
  public OfferedPsks(Segment<PskIdentity> identities, Segment<BinderResult> binders)
  {
    // Identities are checked before binders, so a call with both bad reports the identities
    // argument first.
    if(identities.IsUninitialized || identities.Any(identity => !identity.IsInitialized))
      throw new ArgumentException(nameof(identities));

    if(binders.IsUninitialized || binders.Any(binder => !binder.IsInitialized))
      throw new ArgumentException(nameof(binders));

    // Each binder pairs with the identity at the same index, so the two lists must have equal
    // counts.
    if(identities.Count != binders.Count)
      throw new ArgumentException(LengthMismatchMessage);

    this.identities = identities;
    this.binders = binders;
    // Only this constructor sets the flag, so a default-constructed value reports IsInitialized
    // false and serializing it fails the assertion.
    this.isValidInstance = true;
  }

  #region Info

  /// <summary>
  /// Gets the offered identity list.
  /// </summary>
  public Segment<PskIdentity> Identities
  {
    get { return identities; }
  }

  /// <summary>
  /// Gets the list of binders.
  /// </summary>
  public Segment<BinderResult> Binders
  {
    get { return binders; }
  }

  /// <summary>
  /// Gets a value indicating whether this instance is initialized.
  /// </summary>
  public Boolean IsInitialized
  {
    get { return isValidInstance; }
  }

  /// <summary>
  /// Determines whether the specified instance is equal to this instance.
  /// </summary>
  /// <param name="other">The instance to compare.</param>
  /// <returns><c>true</c> if identities and binders are equal.</returns>
  public Boolean Equals(OfferedPsks other)
  {
    // Compares the segments only; the initialization flag plays no part, so two default instances
    // compare equal.
    return Identities.Equals(other.Identities) && Binders.Equals(other.Binders);
  }

  /// <summary>
  /// Determines whether the specified object is equal to this instance.
  /// </summary>
  /// <param name="obj">The object to compare.</param>
  /// <returns><c>true</c> if the object is an equal <see cref="OfferedPsks" />.</returns>
  public override Boolean Equals(Object obj)
  {
    if(obj == null)
      return false;

    return obj is OfferedPsks && Equals((OfferedPsks)obj);
  }

  /// <summary>
  /// Returns a hash code for this instance.
  /// </summary>
  /// <returns>A hash code for this instance.</returns>
  public override Int32 GetHashCode()
  {
    // Multiplying by the odd prime 397 before XOR keeps swapped identity and binder hashes from
    // cancelling into the same value.
    return (Identities.GetHashCode() * 397) ^ Binders.GetHashCode();
  }

  /// <summary>
  /// Computes the size of the serialized extension's data in bytes.
  /// </summary>
  /// <returns>Serialized extension's data size; in bytes.</returns>
  public Int32 GetEncodedLength()
  {
    EnsureIsValidInstance();

    // Each list carries a two-byte length prefix. Example: one identity of 10 bytes and one
    // 33-byte binder give 2 + 10 + 2 + 33 = 47.
    return sizeof(UInt16) + GetIdentityDataLength() + sizeof(UInt16) + GetBinderDataLength();
  }

  /// <summary>
  /// Computes the size of the serialized binders including their length prefix.
  /// </summary>
  /// <returns>Serialized binders size; in bytes.</returns>
  public Int32 GetBindersWireLength()
  {
    // Unlike GetEncodedLength, this does not assert that the instance is initialized.
    return sizeof(UInt16) + GetBinderDataLength();
  }

  #endregion

  #region Serialization/deserialization

  /// <summary>
  /// Serializes the specified extension's data into a specified structured binary data stream.
  /// </summary>
  /// <param name="stream">Stream for binary extension's data.</param>
  public void WriteTo(BigEndianWriter stream)
  {
    if(stream == null)
      throw new ArgumentNullException(nameof(stream));

    // The identities are written before the binders, matching the order in which Read parses them.
    EnsureIsValidInstance();

    WriteIdentities(stream);

    // The prefix counts bytes, not entries; each binder adds its own one-byte length plus its
    // value.
    stream.WriteUInt16(GetBinderDataLength());
    binders.ForEach(binder => binder.WriteTo(stream));
  }

  /// <summary>
  /// Deserializes the extension's data from specified structured binary data stream.
  /// </summary>
  /// <param name="bigEndianDataReader">Data stream for binary extension's data.</param>
  /// <returns>Deserialized extension's data.</returns>
  /// <exception cref="DecodeException">Extension raw (byte[]) data are invalid for extension deserialization.</exception>
  public static OfferedPsks Read(BigEndianReader bigEndianDataReader)
  {
    if(bigEndianDataReader == null)
      throw new ArgumentNullException(nameof(bigEndianDataReader));

    //https://tools.ietf.org/html/rfc8446#section-4.2.11 : PskIdentity identities<7..2^16-1>
    var identityDataLength = bigEndianDataReader.ReadUInt16();
    // The upper bound can never be exceeded by a UInt16, so only the lower bound of 7 can reject
    // data.
    if(identityDataLength < 7 || identityDataLength > UInt16.MaxValue)
      throw new DecodeException("Invalid raw (byte[]) data for extension.");

    // The declared byte length limits how far the identity list is read, so the binder length is
    // read straight after it.
    var identities = ListReader.Read<PskIdentity>(
      bigEndianDataReader,
      PskIdentity.Read,
      identityDataLength);

    //https://tools.ietf.org/html/rfc8446#section-4.2.11 : PskBinderEntry binders<33..2^16-1>
    var binderDataLength = bigEndianDataReader.ReadUInt16();
    // 33 is the smallest list: one binder of 32 bytes plus its one-byte length.
    if(binderDataLength < 33 || binderDataLength > UInt16.MaxValue)
      throw new DecodeException("Invalid raw (byte[]) data for extension.");

    var binders = ListReader.Read<BinderResult>(
      bigEndianDataReader,
      BinderResult.Read,
      binderDataLength);

    // The constructor rejects lists whose identity and binder counts differ, so a mismatched
    // message fails here with an ArgumentException, not a DecodeException.
    return new OfferedPsks(identities, binders);
  }

  #endregion

  #region Implementation

  /// <summary>
  /// Writes the identity data length followed by the identities.
  /// </summary>
  /// <param name="stream">Stream for binary extension's data.</param>
  private void WriteIdentities(BigEndianWriter stream)
  {
    stream.WriteUInt16(GetIdentityDataLength());
    identities.ForEach(identity => identity.WriteTo(stream));
  }

  /// <summary>
  /// Ensures the instance is valid.
  /// </summary>
  private void EnsureIsValidInstance()
  {
    if(!IsInitialized)
      ThrowHelper.NeverExecutedAssertionFail<OfferedPsks>();
  }

  /// <summary>
  /// Gets the length of the binder data.
  /// </summary>
  /// <returns>Length of the serialized binders; in bytes.</returns>
  private UInt16 GetBinderDataLength()
  {
    // The sum is cast to UInt16 without a check, so a total above 65535 wraps around in the
    // written prefix.
    return (UInt16)(binders.GetSumOfIdentityElementsLengths(binder => binder.GetWireLength()));
  }

  /// <summary>
  /// Gets the length of the identity data.
  /// </summary>
  /// <returns>Length of the serialized identities; in bytes.</returns>
  private UInt16 GetIdentityDataLength()
  {
    // This is cast the same way and wraps past 65535.
    return (UInt16)(identities.GetSumOfIdentityElementsLengths(identity => identity.GetSerializedLength()));
  }

  #endregion
}
