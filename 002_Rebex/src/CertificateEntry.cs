/*
 * Holds one certificate entry: a type value, a certificate data buffer or an ASN.1 subject public
 * key info buffer, and the entry's extensions. The constructor checks that the buffer matching the
 * type is non-empty. It also builds an extension lookup once, and FindExtensions, Count and
 * Contains forward to that lookup. GetKeyData picks a buffer by type, equality and hashing compare
 * the four persisted values, and ToString renders through HandshakeMessages.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct CertificateEntry : IEquatable<CertificateEntry>, IExtensionCollection
{
    public const string CertificateEntryLabel = "CertificateEntry";

    [Persisted]
    private LogLevel2 m_certificateType;

    [Persisted]
    private DataBuffer<byte> m_asn1SubjectPublicKeyInfo;

    [Persisted]
    private DataBuffer<byte> m_certData;

    [Persisted]
    private DataBuffer<Extension> m_extensions;

    [Persisted]
    private IExtensionCollection m_extensionList;

    /// <summary>
    /// Only two type values are accepted. default(LogLevel2) needs a non-empty certData, and
    /// LogLevel2.Error needs a non-empty asn1SubjectPublicKeyInfo. The other buffer is stored
    /// without a check and may be empty, and any other type throws ArgumentException.
    /// </summary>
    public CertificateEntry(LogLevel2 type, DataBuffer<byte> asn1SubjectPublicKeyInfo, DataBuffer<byte> certData, DataBuffer<Extension> extensions)
    {
        if (type == default(LogLevel2))
        {
            if (certData.IsEmpty)
                throw new ArgumentNullException(nameof(certData));
        }
        else if (type == LogLevel2.Error)
        {
            if (asn1SubjectPublicKeyInfo.IsEmpty)
                throw new ArgumentNullException(nameof(asn1SubjectPublicKeyInfo));
        }
        else
        {
            throw new ArgumentException("type");
        }

        m_certificateType = type;
        m_asn1SubjectPublicKeyInfo = asn1SubjectPublicKeyInfo;
        m_certData = certData;
        m_extensions = extensions;
        // The lookup is built here from the same buffer stored in m_extensions, so the forwarding
        // members below see only the extensions given at construction.
        m_extensionList = global::ExtensionList.Create(m_extensions);
    }

    public LogLevel2 CertificateType => m_certificateType;

    public DataBuffer<byte> SubjectPublicKeyInfo => m_asn1SubjectPublicKeyInfo;

    public DataBuffer<byte> CertData => m_certData;

    public DataBuffer<byte> GetKeyData()
    {
        // Any non-default type returns the public key info. The constructor admits only
        // LogLevel2.Error besides the default, so that is the case this covers.
        if (CertificateType != default(LogLevel2))
            return SubjectPublicKeyInfo;

        return CertData;
    }

    public DataBuffer<Extension> Extensions => m_extensions;

    public IExtensionCollection ExtensionList => m_extensionList;

    public IEnumerable<Extension> FindExtensions(ExtensionType extensionType) => ExtensionList.FindExtensions(extensionType);

    public int Count() => ExtensionList.Count();

    public bool Contains(ExtensionType extensionType) => ExtensionList.Contains(extensionType);

    #region Boilerplate routines
    /// <summary>
    /// The derived m_extensionList is not compared, because it is built from m_extensions.
    /// </summary>
    public bool Equals(CertificateEntry other)
    {
        return m_certificateType == other.m_certificateType
            && m_asn1SubjectPublicKeyInfo.Equals(other.m_asn1SubjectPublicKeyInfo)
            && m_certData.Equals(other.m_certData)
            && m_extensions.Equals(other.m_extensions);
    }

    public override bool Equals(object obj)
    {
        return !(obj is null) && obj is CertificateEntry && Equals((CertificateEntry)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // The type goes in as a byte, then each buffer hash is folded in by multiplying by 397
            // and XOR-ing. For the default type the start is 0, so the second step yields the key
            // info hash alone.
            int hashCode = (byte)m_certificateType;
            hashCode = (hashCode * 397) ^ m_asn1SubjectPublicKeyInfo.GetHashCode();
            hashCode = (hashCode * 397) ^ m_certData.GetHashCode();
            hashCode = (hashCode * 397) ^ m_extensions.GetHashCode();
            return hashCode;
        }
    }

    public override string ToString()
    {
        return HandshakeMessages.WriteCertificateEntry(this, new CodeWriter()).ToString();
    }
    #endregion
}
