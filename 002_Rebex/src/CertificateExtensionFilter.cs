using System;

/// <summary>
/// Represents a certificate extension OID together with the accepted values.
/// </summary>
internal struct CertificateExtensionFilter : IEquatable<CertificateExtensionFilter>
{
    /// <summary>
    /// Indicates whether a struct contains data or was left uninitialized.
    /// </summary>
    [Persisted]
    private bool m_isValid;

    /// <summary>
    /// The certificate extension OID.
    /// </summary>
    [Persisted]
    private DataBuffer<byte> m_oid;

    /// <summary>
    /// The certificate extension values.
    /// </summary>
    [Persisted]
    private DataBuffer<byte> m_values;

    /// <summary>
    /// Initializes an instance of <see cref="CertificateExtensionFilter"/>.
    /// </summary>
    /// <param name="certificateExtensionOid">The certificate extension OID.</param>
    /// <param name="certificateExtensionValues">The certificate extension values.</param>
    public CertificateExtensionFilter(DataBuffer<byte> certificateExtensionOid, DataBuffer<byte> certificateExtensionValues)
        : this()
    {
        // A null buffer is rejected by comparing against a null byte array. Empty buffers pass, so
        // an empty OID or value list is accepted.
        if (certificateExtensionOid == (byte[])null) throw new ArgumentNullException(nameof(certificateExtensionOid));
        if (certificateExtensionValues == (byte[])null) throw new ArgumentNullException(nameof(certificateExtensionValues));

        m_oid = certificateExtensionOid;
        m_values = certificateExtensionValues;
        m_isValid = true;
    }

    /// <summary>
    /// Indicates whether the struct contains data and can be used.
    /// </summary>
    public bool IsValid => m_isValid;

    /// <summary>
    /// Gets the certificate extension OID.
    /// </summary>
    public DataBuffer<byte> Oid => m_oid;

    /// <summary>
    /// Gets the certificate extension values.
    /// </summary>
    public DataBuffer<byte> Values => m_values;

    /// <summary>
    /// Equality and the hash use both the OID and the values, and ignore the validity flag.
    /// </summary>
    public bool Equals(CertificateExtensionFilter other) => Oid.Equals(other.Oid) && Values.Equals(other.Values);

    public override bool Equals(object obj) => (obj is CertificateExtensionFilter other) && Equals(other);

    /// <summary>
    /// The OID hash is multiplied by 397 before the XOR so that swapping the OID and values changes
    /// the result.
    /// </summary>
    public override int GetHashCode() => Oid.GetHashCode() * 397 ^ Values.GetHashCode();
}
