/*
 * Models the TLS certificate_authorities extension as a non-empty list of distinguished names.
 * Parse checks the two leading length fields, reads each name as a two-byte size followed by its
 * raw bytes, and requires the data to end exactly there. ToExtension reverses this, building the
 * same layout from each name's raw bytes inside a writer delegate. Equality and hashing both go
 * through ToString, which joins the names with semicolons, so two values are equal when their
 * names render to the same text. A default-constructed value has isValid false, and ToExtension
 * refuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

internal struct CertificateAuthoritiesExtension : IEquatable<CertificateAuthoritiesExtension>
{
    [Sensitive]
    private readonly Segment<DistinguishedName> authorities;
    [Sensitive]
    private readonly bool isValid;

    [Sensitive]
    private static readonly Func<BigEndianReader, DistinguishedName> distinguishedNameReader = ReadDistinguishedName;
    [Sensitive]
    private static readonly Func<Extension, CertificateAuthoritiesExtension> extensionFactory = Parse;

    /// <summary>
    /// An empty list is rejected, so every value built here holds at least one name and has isValid
    /// set.
    /// </summary>
    public CertificateAuthoritiesExtension(Segment<DistinguishedName> authorities)
    {
        if (authorities.IsEmpty) throw new ArgumentException(nameof(authorities));
        this.authorities = authorities;
        isValid = true;
    }

    public bool IsValid => isValid;
    public Segment<DistinguishedName> Authorities => authorities;
    public static Func<Extension, CertificateAuthoritiesExtension> ExtensionFactory => extensionFactory;

    public static explicit operator CertificateAuthoritiesExtension(Extension extension)
    {
        return Parse(extension);
    }

    static private CertificateAuthoritiesExtension Parse(Extension extension)
    {
        if (extension.Type != ExtensionType.CertificateAuthorities)
        {
            throw new InvalidCastException();
        }

        var raw = extension.Data;
        using (var reader = ReaderFactory.Instance.Create(raw)) {
            var extensionsLength = reader.ReadUInt16();
            // Five is the smallest outer length: two bytes of list length plus one entry made of a
            // two-byte size and at least one byte.
            if (extensionsLength < 5)
            {
                throw new DecodeException("Invalid raw (byte[]) data for extension.");
            }

            var authoritiesLength = reader.ReadUInt16();
            // Three is the smallest list: one entry with a two-byte size and one byte of name.
            if (authoritiesLength < 3)
            {
                throw new DecodeException("Invalid raw (byte[]) data for extension.");
            }

            var authorities = ListReader.ReadList<DistinguishedName>(reader, distinguishedNameReader, authoritiesLength);

            if (!ListReader.IsEndOfStream(reader)) {
                throw new DecodeException("Invalid raw (byte[]) data for extension.");
            }

            return new CertificateAuthoritiesExtension(authorities);
        }
    }

    public static implicit operator Extension(CertificateAuthoritiesExtension authoritiesExtension)
    {
        return authoritiesExtension.ToExtension();
    }

    public Extension ToExtension()
    {
        if (!IsValid)
        {
            ThrowHelper.NotSupported<CertificateAuthoritiesExtension>();
        }

        var encodedAuthorities = ((IEnumerable<DistinguishedName>)Authorities)
            .Select(encodedDN => encodedDN.CopyRawBytes())
            .ToArray();
        // Each name costs its raw length plus a two-byte size prefix; names of 30 and 40 bytes
        // give 74, and length becomes 76 to count the list-length field too.
        var totalItemsBytes = (ushort)encodedAuthorities.Aggregate(0, (sum, item) => sum + item.Length + 2);
        var length = (ushort)(totalItemsBytes + 2);

        // The writer emits the outer length, the list length, then each size-prefixed name, the
        // same order in which Parse reads them.
        Action<BigEndianWriter> writer = wtr => {
            wtr.WriteUInt16(length);
            wtr.WriteUInt16(totalItemsBytes);
            EnumerableExtensions.ForEach(encodedAuthorities, encodedDn =>
            {
                wtr.WriteUInt16((ushort)encodedDn.Length);
                wtr.Write(encodedDn);
            });
        };

        return new TypedExtension<CertificateAuthoritiesExtension>(ExtensionType.CertificateAuthorities, this, writer, length);
    }

    public bool Equals(CertificateAuthoritiesExtension other)
    {
        return ToString().Equals(other.ToString());
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        return obj is CertificateAuthoritiesExtension && Equals((CertificateAuthoritiesExtension)obj);
    }

    public override int GetHashCode()
    {
        return ToString().GetHashCode();
    }

    static private DistinguishedName ReadDistinguishedName(BigEndianReader reader)
    {
        var trustedAuthoritySize = reader.ReadUInt16();
        // A zero size throws, so an empty distinguished name never reaches the list.
        if (trustedAuthoritySize >= 1)
        {
            return new DistinguishedName(reader.ReadBytes(trustedAuthoritySize));
        }

        throw new DecodeException("Invalid raw (byte[]) data for extension.");
    }

    /// <summary>
    /// Joins the names with ';', so names rendering as A and B become "A;B"; the empty-string seed
    /// makes the first name appear without a leading separator.
    /// </summary>
    public override string ToString() => Authorities.Aggregate(string.Empty, (l, r) => l == string.Empty ? r.ToString() : l + ";" + r?.ToString());
}
