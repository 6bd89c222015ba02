using System;

/// <summary>
/// Represents a list of <see cref="CertificateExtensionFilter"/> items.
/// </summary>
internal struct CertificateExtensionFilters : IEquatable<CertificateExtensionFilters>
{
    /// <summary>
    /// Indicates whether a struct contains data or was left uninitialized.
    /// </summary>
    [Persisted]
    private readonly bool m_isInitialized;

    /// <summary>
    /// The filters.
    /// </summary>
    [Persisted]
    private readonly DataBuffer<CertificateExtensionFilter> m_filters;

    /// <summary>
    /// Initializes an instance of <see cref="CertificateExtensionFilters"/>.
    /// </summary>
    /// <param name="filters">The filters.</param>
    public CertificateExtensionFilters(DataBuffer<CertificateExtensionFilter> filters)
        : this()
    {
        // A default buffer is rejected, but an empty list of filters is accepted.
        if (filters.IsDefault) throw new ArgumentNullException(nameof(filters));

        m_filters = filters;
        m_isInitialized = true;
    }

    /// <summary>
    /// Gets the filters.
    /// </summary>
    public DataBuffer<CertificateExtensionFilter> Filters => m_filters;

    /// <summary>
    /// Indicates whether the struct contains data and can be used.
    /// </summary>
    public bool IsInitialized => m_isInitialized;

    /// <summary>
    /// The initialization flag is not compared, so a default instance equals any other instance
    /// whose filter buffer compares equal to a default one.
    /// </summary>
    public bool Equals(CertificateExtensionFilters other) => Filters.Equals(other.Filters);

    public override bool Equals(object obj) => (obj is CertificateExtensionFilters other) && Equals(other);

    public override int GetHashCode() => Filters.GetHashCode();
}
