using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents a "CertificateEntry" structure containing a single certificate or raw public key.
/// </summary>
internal struct CertificateEntry : IEquatable<CertificateEntry>, IExtensionCollection
{
    /// <summary>
    /// Represents a serialization name of a "CertificateEntry" structure.
    /// </summary>
    public const string CertificateEntryName = "CertificateEntry";

    /// <summary>
    /// Specifies the type of the certificate located in the current entry, i.e. X.509 certificate or raw public
    /// key bytes.
    /// </summary>
    [Sensitive] private readonly CertificateType type;

    /// <summary>
    /// Gets the X.509 certificate encoded in "ASN.1Cert" format as specified in [RFC 5280].
    /// </summary>
    [Sensitive] private readonly Segment<byte> asn1Certificate;

    /// <summary>
    /// Gets the raw public key encoded in "SubjectPublicKeyInfo" format.
    /// </summary>
    [Sensitive] private readonly Segment<byte> asn1SubjectPublicKeyInfo;

    /// <summary>
    /// Contains extensions data.
    /// </summary>
    [Sensitive] private readonly Segment<Extension> extensions;

    /// <summary>
    /// Provides access to the extensions.
    /// </summary>
    [Sensitive] private readonly IExtensionCollection extensionProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateEntry"/> structure.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// The data required by <paramref name="type"/> is empty.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="type"/> does not specify a known <see cref="CertificateType"/>.
    /// </exception>
    public CertificateEntry(
        CertificateType type,
        Segment<byte> asn1SubjectPublicKeyInfo,
        Segment<byte> asn1Certificate,
        Segment<Extension> extensions)
    {
        // Only the payload matching the type is checked; the other segment may be empty and is
        // stored as given.
        switch (type)
        {
            case CertificateType.RawPublicKey:
                // Raw public key entries require key bytes, because an empty key cannot be written
                // or compared meaningfully.
                if (asn1SubjectPublicKeyInfo.IsEmpty) throw new ArgumentNullException(nameof(asn1SubjectPublicKeyInfo));
                break;
            case CertificateType.X509:
                // X.509 entries require certificate bytes; the key segment is ignored for this
                // type.
                if (asn1Certificate.IsEmpty) throw new ArgumentNullException("certData");
                break;
            default:
                // Unknown certificate types are rejected up front so every stored entry has
                // exactly one meaningful payload.
                throw new ArgumentException(nameof(type));
        }

        this.type = type;
        this.asn1SubjectPublicKeyInfo = asn1SubjectPublicKeyInfo;
        this.asn1Certificate = asn1Certificate;
        this.extensions = extensions;
        // The collection is built once from the assigned extensions, so lookups below always
        // reflect the segment given to the constructor.
        extensionProvider = ExtensionCollection.Create(this.extensions);
    }

    /// <summary>
    /// Specifies the type of the certificate located in the current entry, i.e. X.509 certificate or raw public
    /// key bytes.
    /// </summary>
    public CertificateType CertificateType => type;

    /// <summary>
    /// Gets the raw public key encoded in "SubjectPublicKeyInfo" format.
    /// </summary>
    public Segment<byte> SubjectPublicKeyInfo => asn1SubjectPublicKeyInfo;

    /// <summary>
    /// Gets the X.509 certificate encoded in "ASN.1Cert" format as specified in [RFC 5280].
    /// </summary>
    public Segment<byte> CertificateData => asn1Certificate;

    /// <summary>
    /// Returns the payload that matches the type; any value other than X509 yields the public key
    /// bytes.
    /// </summary>
    public Segment<byte> SelectData() => CertificateType == CertificateType.X509 ? CertificateData : SubjectPublicKeyInfo;

    /// <summary>
    /// Gets the <see cref="Extension"/>s sent within the current message.
    /// </summary>
    public Segment<Extension> Extensions => extensions;

    /// <summary>
    /// Gets the collection providing access to the extensions.
    /// </summary>
    public IExtensionCollection ExtensionProvider => extensionProvider;

    /// <summary>
    /// Lookups are forwarded to the collection built in the constructor; a default-initialized
    /// entry has no collection.
    /// </summary>
    public IEnumerable<Extension> GetExtensions(ExtensionType extensionType) => ExtensionProvider.GetExtensions(extensionType);

    public int GetExtensionsLength() => ExtensionProvider.GetExtensionsLength();

    public bool HasExtension(ExtensionType extensionType) => ExtensionProvider.HasExtension(extensionType);

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <param name="other">
    /// An object to compare with this object.
    /// </param>
    /// <returns>
    /// <c>true</c> if the current object is equal to the <paramref name="other"/> parameter;
    /// otherwise, <c>false</c>.
    /// </returns>
    public bool Equals(CertificateEntry other) =>
        CertificateType == other.CertificateType &&
        SubjectPublicKeyInfo.Equals(other.SubjectPublicKeyInfo) &&
        CertificateData.Equals(other.CertificateData) &&
        Extensions.Equals(other.Extensions);

    /// <summary>
    /// Indicates whether this instance and a specified object are equal.
    /// </summary>
    /// <param name="obj">
    /// The object to compare with the current instance.
    /// </param>
    /// <returns>
    /// <c>true</c> if <paramref name="obj"/> and this instance are the same type and represent the same value;
    /// otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj) => obj is CertificateEntry other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>
    /// A 32-bit signed integer hash code.
    /// </returns>
    public override int GetHashCode() =>
        (((byte)CertificateType * 397 ^ SubjectPublicKeyInfo.GetHashCode()) * 397 ^ CertificateData.GetHashCode()) * 397 ^
        Extensions.GetHashCode();

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString() => TlsMessageWriters.WriteCertificateEntry(this, new CodeWriter()).ToString();
}
