using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// https://tools.ietf.org/html/rfc8446#section-4.2.11
/// </summary>
internal struct PreSharedKeyExtension : IEquatable<PreSharedKeyExtension>
{
  [Sensitive]
  private Boolean isClient;

  [Sensitive]
  private OfferedPsks psks;

  [Sensitive]
  private Boolean shouldIncludeBinders;

  [Sensitive]
  private UInt16 selectedIdentity;

  [Sensitive]
  private Boolean hasOfferedPsks;

  [Sensitive]
  private Boolean isRetry;

  [Sensitive]
  private static Func<Extension, PreSharedKeyExtension> pskParser = new Func<Extension, PreSharedKeyExtension>(FromExtension);

  /// <summary>
  /// Initializes a new instance of the <see cref="PreSharedKeyExtension" /> struct.
  /// </summary>
  /// <param name="offeredPsks">The identities and corresponding value binders.</param>
  /// <param name="shouldIncludeBinders">If set to <c>true</c> the binders should be included.</param>
  /// <exception cref="ArgumentException">offeredPsks</exception>
  internal PreSharedKeyExtension(OfferedPsks offeredPsks, Boolean shouldIncludeBinders) : this()
  {
    // Rejecting an uninitialized OfferedPsks here stops a default value from reaching
    // serialization, where it would fail the assertion.
    if(!offeredPsks.IsInitialized)
      throw new ArgumentException(nameof(offeredPsks));

    this.psks = offeredPsks;
    this.shouldIncludeBinders = shouldIncludeBinders;
    this.isClient = true;
    this.hasOfferedPsks = true;
    this.isRetry = false;
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="PreSharedKeyExtension" /> struct without binders.
  /// </summary>
  /// <param name="offeredPsks">The identities and corresponding value binders.</param>
  internal PreSharedKeyExtension(OfferedPsks offeredPsks) : this(offeredPsks, false)
  {
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="PreSharedKeyExtension" /> struct.
  /// </summary>
  /// <param name="selectedIdentity">Index of the selected identity from the previously offered identities.</param>
  public PreSharedKeyExtension(UInt16 selectedIdentity) : this()
  {
    // This form serializes as the ServerHello variant, so Psks keeps its default value and
    // HasOfferedPsks stays false.
    this.selectedIdentity = selectedIdentity;
    // isClient is set to true here too; IsClient means that a constructor ran, not that the client
    // side is involved.
    this.isClient = true;
    this.isRetry = true;
    this.hasOfferedPsks = false;
  }

  #region Info

  /// <summary>
  /// Gets the identities and corresponding value binders.
  /// </summary>
  public OfferedPsks Psks
  {
    get { return psks; }
  }

  /// <summary>
  /// Gets the index of the selected identity from the previously offered identities.
  /// </summary>
  public UInt16 SelectedIdentity
  {
    get { return selectedIdentity; }
  }

  /// <summary>
  /// Gets a value indicating whether this instance was created by one of its constructors.
  /// </summary>
  public Boolean IsClient
  {
    get { return isClient; }
  }

  /// <summary>
  /// Gets a value indicating whether this instance carries offered identities and binders.
  /// </summary>
  public Boolean HasOfferedPsks
  {
    get { return hasOfferedPsks; }
  }

  /// <summary>
  /// Gets a value indicating whether this instance carries only the selected identity.
  /// </summary>
  public Boolean IsRetry
  {
    get { return isRetry; }
  }

  /// <summary>
  /// Gets a value indicating whether the binders should be included.
  /// </summary>
  public Boolean ShouldIncludeBinders
  {
    get { return shouldIncludeBinders; }
  }

  /// <summary>
  /// Gets the parser creating the extension from a base extension.
  /// </summary>
  public static Func<Extension, PreSharedKeyExtension> PskParser
  {
    get { return pskParser; }
  }

  /// <summary>
  /// Gets the serialized extension size; in bytes.
  /// </summary>
  /// <returns>Serialized extension size; in bytes.</returns>
  public Int32 GetEncodedLength()
  {
    //         struct {
    //             opaque identity<1..2^16-1>;
    //             uint32 obfuscated_ticket_age;
    //         } PskIdentity;
    //
    //         opaque PskBinderEntry<32..2^8-1>;
    //
    //         struct {
    //             PskIdentity identities<7..2^16-1>;
    //             PskBinderEntry binders<33..2^16-1>;
    //         } OfferedPsks;
    //
    //         struct {
    //             select (Handshake.msg_type) {
    //                case client_hello: OfferedPsks;
    //                case server_hello: uint16 selected_identity;
    //             };
    //         } PreSharedKeyExtension;

    return 4 + (HasOfferedPsks ?
      Psks.GetEncodedLength() :
      sizeof(UInt16)); //uint16 selected_identity;
  }

  /// <summary>
  /// Gets the serialized binders size; in bytes.
  /// </summary>
  /// <returns>Serialized binders size, or zero when no identities are offered.</returns>
  public Int32 GetBindersLength()
  {
    if(!HasOfferedPsks)
      return 0;

    return Psks.GetBindersWireLength();
  }

  #endregion

  #region Equality

  /// <summary>
  /// Determines whether the specified instance is equal to this instance.
  /// </summary>
  /// <param name="other">The instance to compare.</param>
  /// <returns><c>true</c> if selected identity and offered identities are equal.</returns>
  public Boolean Equals(PreSharedKeyExtension other)
  {
    // Equality ignores the flags, so a retry built with index 0 and a default instance compare
    // equal.
    return SelectedIdentity == other.SelectedIdentity && Psks.Equals(other.Psks);
  }

  /// <summary>
  /// Determines whether the specified object is equal to this instance.
  /// </summary>
  /// <param name="obj">The object to compare.</param>
  /// <returns><c>true</c> if the object is an equal <see cref="PreSharedKeyExtension" />.</returns>
  public override Boolean Equals(Object obj)
  {
    if(obj == null)
      return false;

    return obj is PreSharedKeyExtension && Equals((PreSharedKeyExtension)obj);
  }

  /// <summary>
  /// Returns a hash code for this instance.
  /// </summary>
  /// <returns>A hash code for this instance.</returns>
  public override Int32 GetHashCode()
  {
    // Uses the 397 mix of the offered list and the selected index.
    return (Psks.GetHashCode() * 397) ^ SelectedIdentity.GetHashCode();
  }

  #endregion

  #region Conversion

  /// <summary>
  /// Converts this preshared key extension to extension.
  /// </summary>
  /// <param name="presharedKeyExtension">The preshared key extension.</param>
  /// <returns>Derived extension.</returns>
  public static implicit operator Extension(PreSharedKeyExtension presharedKeyExtension)
  {
    return presharedKeyExtension.ToExtension();
  }

  /// <summary>
  /// Converts base extension to <c>PreSharedKeyExtension</c>.
  /// </summary>
  /// <param name="extension">The extension to convert.</param>
  /// <returns>Converted extension.</returns>
  public static explicit operator PreSharedKeyExtension(Extension extension)
  {
    return FromExtension(extension);
  }

  /// <summary>
  /// Converts this preshared key extension to extension.
  /// </summary>
  /// <returns>Extension derived instance.</returns>
  public Extension ToExtension()
  {
    // A default-constructed value has isClient false and cannot be serialized.
    if(!IsClient)
      ThrowHelper.NeverExecutedAssertionFail<PreSharedKeyExtension>();

    // HasOfferedPsks chooses the ClientHello shape; otherwise only the selected index is written.
    if(HasOfferedPsks)
      return ToOfferedPsksExtension();

    return ToSelectedIdentityExtension();
  }

  #endregion

  #region Implementation

  /// <summary>
  /// Converts base extension to <c>PreSharedKeyExtension</c>.
  /// </summary>
  /// <param name="extension">The extension to convert.</param>
  /// <returns>Converted extension.</returns>
  /// <exception cref="DecodeException">Extension raw (byte[]) data are invalid for extension deserialization.</exception>
  private static PreSharedKeyExtension FromExtension(Extension extension)
  {
    if(extension.Type != ExtensionType.PreSharedKey)
      throw new InvalidCastException();

    using(var reader = ReaderFactory.Default.CreateReader(extension.Data))
    {
      // Every valid body holds at least two bytes, the size of the selected index. The declared
      // length is checked only against this lower bound.
      if(reader.ReadUInt16() < sizeof(UInt16))
        throw new DecodeException("Invalid raw (byte[]) data for extension.");

      // The handshake message type decides the body layout: ClientHello carries the offered list,
      // and any other message is read as a selected index.
      return extension.HandshakeType == HandshakeType.ClientHello ?
        ReadOfferedPsks(reader) :
        ReadSelectedIdentity(reader);
    }
  }

  /// <summary>
  /// Creates the extension holding only the selected identity.
  /// </summary>
  /// <returns>Extension derived instance.</returns>
  private Extension ToSelectedIdentityExtension()
  {
    // Copying the field into a local lets the lambda capture a value and not the struct's this.
    var identity = selectedIdentity;

    return new TypedExtension<PreSharedKeyExtension>(
      ExtensionType.PreSharedKey,
      this,
      stream =>
      {
        // The body length is always 2: one uint16 index.
        stream.WriteUInt16(sizeof(UInt16));
        stream.WriteUInt16(identity);
      },
      HandshakeType.ServerHello,
      sizeof(UInt16));
  }

  /// <summary>
  /// Creates the extension holding the offered identities and binders.
  /// </summary>
  /// <returns>Extension derived instance.</returns>
  private Extension ToOfferedPsksExtension()
  {
    // The copies are captured so that the deferred writer uses the values as they are at this
    // moment.
    var offeredPsks = psks;
    // GetEncodedLength is narrowed to UInt16 without a check.
    var length = (UInt16)offeredPsks.GetEncodedLength();

    return new TypedExtension<PreSharedKeyExtension>(
      ExtensionType.PreSharedKey,
      this,
      stream =>
      {
        stream.WriteUInt16(length);
        offeredPsks.WriteTo(stream);
      },
      HandshakeType.ClientHello,
      length);
  }

  /// <summary>
  /// Deserializes the selected identity.
  /// </summary>
  /// <param name="bigEndianDataReader">Binary data reader.</param>
  /// <returns>Deserialized extension's data.</returns>
  /// <exception cref="DecodeException">Extension raw (byte[]) data are invalid for extension deserialization.</exception>
  private static PreSharedKeyExtension ReadSelectedIdentity(BigEndianReader bigEndianDataReader)
  {
    var identity = bigEndianDataReader.ReadUInt16();
    // Trailing bytes after the index make the extension malformed.
    if(!ListReader.IsEndOfData(bigEndianDataReader))
      throw new DecodeException("Invalid raw (byte[]) data for extension.");

    return new PreSharedKeyExtension(identity);
  }

  /// <summary>
  /// Deserializes the offered identities and binders.
  /// </summary>
  /// <param name="bigEndianDataReader">Binary data reader.</param>
  /// <returns>Deserialized extension's data.</returns>
  /// <exception cref="DecodeException">Extension raw (byte[]) data are invalid for extension deserialization.</exception>
  private static PreSharedKeyExtension ReadOfferedPsks(BigEndianReader bigEndianDataReader)
  {
    var offeredPsks = OfferedPsks.Read(bigEndianDataReader);
    // Rejects data left over after the binder list.
    if(!ListReader.IsEndOfData(bigEndianDataReader))
      throw new DecodeException("Invalid raw (byte[]) data for extension.");

    return new PreSharedKeyExtension(offeredPsks);
  }

  #endregion
}
