/*
 * Models the TLS certificate authorities extension as a list of distinguished names, parsed from
 * and serialized to a generic Extension. DoParse checks a uint16 body length and a uint16 list
 * length, reads each name with ReadCA, and requires that no bytes remain. ToTlsExtension writes
 * the same layout back through a TypedExtension writer closure. Equality, hashing and ToString all
 * rely on a semicolon-joined string of the names.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using DistinguishedName = Rebex.Security.Certificates.DistinguishedName;

internal struct CertificateAuthoritiesExtension : IEquatable<CertificateAuthoritiesExtension> {
    [Persisted]
    private DataBuffer<DistinguishedName> _authorities;
    [Persisted]
    private bool _isPresent;

    /// <summary>
    /// A null list is rejected with ArgumentException; a default-constructed value keeps IsPresent
    /// false and cannot be serialized.
    /// </summary>
    public CertificateAuthoritiesExtension(DataBuffer<DistinguishedName> authorities) : this() {
        if (authorities.IsNull) {
            throw new ArgumentException("authorities");
        } else {
            this._authorities = authorities;
            this._isPresent = true;
        }
    }

    public bool IsPresent {
        get {
            return this._isPresent;
        }
    }

    public DataBuffer<DistinguishedName> Authorities {
        get {
            return this._authorities;
        }
    }

    public static Func<Extension, CertificateAuthoritiesExtension> ExtensionParser {
        get {
            return _parser;
        }
    }

    /// <summary>
    /// Compares only the joined name strings, so the same names in a different order are not equal.
    /// </summary>
    public bool Equals(CertificateAuthoritiesExtension other) => GetAuthorityNameString().Equals(other.GetAuthorityNameString());
    public override string ToString() => GetAuthorityNameString();
    public override bool Equals(object obj) {
        if (obj is CertificateAuthoritiesExtension) {
            return this.Equals((CertificateAuthoritiesExtension)obj);
        } else {
            return false;
        }
    }

    public override int GetHashCode() => this.GetAuthorityNameString().GetHashCode();
    public static implicit operator Extension(CertificateAuthoritiesExtension authoritiesExtension) {
        return authoritiesExtension.ToTlsExtension();
    }

    public static explicit operator CertificateAuthoritiesExtension(Extension extension) {
        return DoParse(extension);
    }

    private static CertificateAuthoritiesExtension DoParse(Extension extension) {
        if (extension.Type != ExtensionType.CertificateAuthorities) {
            throw new InvalidCastException();
        }

        var rawData = extension.ExtensionData;

        ushort authoritiesLength;
        DataBuffer<DistinguishedName> maybeAuthorities;
        using (IBufferedReader buffer = ReaderPool.Shared.Encode(rawData)) {
            ushort totalLength = buffer.ReadUInt16();

            // A body length below 5 is rejected: 5 is the 2-byte list length plus the 3-byte
            // minimum that the next check requires.
            if (totalLength > ushort.MaxValue ||
                totalLength < 5) {
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
            }

            authoritiesLength = buffer.ReadUInt16();

            // The minimum of 3 matches one entry: its 2-byte length prefix plus the 1-byte
            // shortest name that ReadCA accepts.
            if ((authoritiesLength < 3) || (totalLength > ushort.MaxValue)) {
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
            }

            // Entries are read within authoritiesLength, and the following check throws if the
            // reader is not at the end afterwards.
            maybeAuthorities = ReaderExtensions.ReadExtensionList<DistinguishedName>(buffer, ReadAuthorityItem, authoritiesLength);

            if (!ReaderExtensions.IsAtEnd(buffer)) {
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
            }
        }
        return new CertificateAuthoritiesExtension(maybeAuthorities);
    }

    private static DistinguishedName ReadCA(IBufferedReader buffer) {
        // Each entry is a uint16 length of at least 1 followed by that many raw bytes, which are
        // handed to the DistinguishedName constructor.
        ushort length = buffer.ReadUInt16();

        if (length > ushort.MaxValue || length < 1) {
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        }

        return new DistinguishedName(buffer.ReadBytes(length));
    }

    public Extension ToTlsExtension() {
        if (!IsPresent) {
            ExceptionHelper.ThrowInvalidState<CertificateAuthoritiesExtension>();
        }

        byte[][] encodedNames = Authorities
            .Select(dn => dn.GetEncoded())
            .ToArray();

        // Each name costs its encoded size plus 2 length bytes; names of 10 and 20 bytes give 12 +
        // 22 = 34, so totalLength is 36.
        ushort authoritiesLength = (ushort)encodedNames.Aggregate(0, (int sum, byte[] x) => sum + x.Length + 2);
        ushort totalLength = (ushort)(authoritiesLength + 2);
        // The writer emits the total length, the list length, and then each name as a uint16
        // length followed by its encoded bytes.
        return new TypedExtension<CertificateAuthoritiesExtension>(ExtensionType.CertificateAuthorities, this, encoded => {
            encoded.WriteUInt16(totalLength);
            encoded.WriteUInt16(authoritiesLength);

            EnumerableExtensions.ForEach(encodedNames, name => {
                encoded.WriteUInt16((ushort)name.Length);
                encoded.Write(name);
            });
        }, totalLength);
    }

    private string GetAuthorityNameString() {
        // Joins the names' ToString forms with ";", so names A and B give "A;B"; an empty list
        // gives an empty string.
        return Authorities.Aggregate(
            string.Empty,
            (current, item) => current == string.Empty ? item.ToString() : current + ";" + item);
    }
    /// <summary>
    /// Cached delegate passed to ReadExtensionList for reading each authority entry.
    /// </summary>
    [Persisted]
    private static Func<IBufferedReader, DistinguishedName> ReadAuthorityItem = ReadCA;

    [Persisted]
    private static Func<Extension, CertificateAuthoritiesExtension> _parser = new Func<Extension, CertificateAuthoritiesExtension>(DoParse);
}
