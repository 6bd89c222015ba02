using System;

/// <summary>
/// Certificate extension filter given by an extension OID and its values.
/// </summary>
internal struct CertificateExtensionFilter : IEquatable<CertificateExtensionFilter>
{
  [Sensitive]
  private Boolean isValid;

  [Sensitive]
  private Segment<Byte> oid;

  [Sensitive]
  private Segment<Byte> values;

  /// <summary>
  /// Initializes a new instance of the <see cref="CertificateExtensionFilter" /> struct.
  /// </summary>
  /// <param name="certificateExtensionOid">The certificate extension OID.</param>
  /// <param name="certificateExtensionValues">The certificate extension values.</param>
  /// <exception cref="ArgumentNullException"></exception>
  public CertificateExtensionFilter(Segment<Byte> certificateExtensionOid, Segment<Byte> certificateExtensionValues) : this()
  {
    // Comparing against a null byte array uses the equality operator that Segment defines for Byte
    // arrays.
    if(certificateExtensionOid == (Byte[])null)
      throw new ArgumentNullException(nameof(certificateExtensionOid));

    if(certificateExtensionValues == (Byte[])null)
      throw new ArgumentNullException(nameof(certificateExtensionValues));

    oid = certificateExtensionOid;
    values = certificateExtensionValues;
    // Only this constructor sets the flag; a default value reports IsValid false.
    isValid = true;
  }

  /// <summary>
  /// Gets a value indicating whether this instance is valid.
  /// </summary>
  public Boolean IsValid
  {
    get { return isValid; }
  }

  /// <summary>
  /// Gets the certificate extension OID.
  /// </summary>
  public Segment<Byte> Oid
  {
    get { return oid; }
  }

  /// <summary>
  /// Gets the certificate extension values.
  /// </summary>
  public Segment<Byte> Values
  {
    get { return values; }
  }

  /// <summary>
  /// Determines whether the specified instance is equal to this instance.
  /// </summary>
  /// <param name="other">The instance to compare.</param>
  /// <returns><c>true</c> if OID and values are equal.</returns>
  public Boolean Equals(CertificateExtensionFilter other)
  {
    // IsValid plays no part in the comparison.
    return Oid.Equals(other.Oid) && Values.Equals(other.Values);
  }

  /// <summary>
  /// Determines whether the specified object is equal to this instance.
  /// </summary>
  /// <param name="obj">The object to compare.</param>
  /// <returns><c>true</c> if the object is an equal <see cref="CertificateExtensionFilter" />.</returns>
  public override Boolean Equals(Object obj)
  {
    if(obj == null)
      return false;

    return obj is CertificateExtensionFilter && Equals((CertificateExtensionFilter)obj);
  }

  /// <summary>
  /// Returns a hash code for this instance.
  /// </summary>
  /// <returns>A hash code for this instance.</returns>
  public override Int32 GetHashCode()
  {
    // Uses the same 397-multiply-and-XOR mix as the other paired structs, so that OID and values
    // hash in order.
    return (Oid.GetHashCode() * 397) ^ Values.GetHashCode();
  }
}
