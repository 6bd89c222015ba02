using System;

/// <summary>
/// Certificate extension selection.
/// </summary>
internal struct CertificateConditions : IEquatable<CertificateConditions>
{
  [Sensitive]
  private readonly Boolean isInitialized;

  [Sensitive]
  private readonly Segment<CertificateExtensionFilter> filters;

  /// <summary>
  /// Initializes a new instance of the <see cref="CertificateConditions" /> struct.
  /// </summary>
  /// <param name="filters">The certificate extension selection filters.</param>
  /// <exception cref="ArgumentNullException"></exception>
  public CertificateConditions(Segment<CertificateExtensionFilter> filters)
  {
    // An empty but initialized filter segment is accepted; only an uninitialized one is rejected.
    if(filters.IsUninitialized)
      throw new ArgumentNullException(nameof(filters));

    this.filters = filters;
    // The fields are readonly, so a default-constructed value stays uninitialized for good.
    isInitialized = true;
  }

  /// <summary>
  /// Gets the certificate extension selection filters.
  /// </summary>
  public Segment<CertificateExtensionFilter> Filters
  {
    get { return filters; }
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
  /// <returns><c>true</c> if the filters are equal.</returns>
  public Boolean Equals(CertificateConditions other)
  {
    // IsInitialized is ignored, so equality depends only on the filter segments.
    return Filters.Equals(other.Filters);
  }

  /// <summary>
  /// Determines whether the specified object is equal to this instance.
  /// </summary>
  /// <param name="obj">The object to compare.</param>
  /// <returns><c>true</c> if the object is an equal <see cref="CertificateConditions" />.</returns>
  public override Boolean Equals(Object obj)
  {
    if(obj == null)
      return false;

    return obj is CertificateConditions && Equals((CertificateConditions)obj);
  }

  /// <summary>
  /// Returns a hash code for this instance.
  /// </summary>
  /// <returns>A hash code for this instance.</returns>
  public override Int32 GetHashCode()
  {
    return Filters.GetHashCode();
  }
}
