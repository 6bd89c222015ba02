/*
 * Converts the server name extension between its raw Extension form and a typed list of host-name
 * entries. FromExtension, reached through RawParser or the explicit cast, reads the outer and
 * inner 16-bit lengths and checks them against the data size. It then reads each entry with
 * ReadName and requires the reader to be at its end. ToExtension, also behind the implicit cast,
 * derives the same lengths from the entries and returns a TypedExtension whose writer emits them.
 * Only values built by a constructor are marked validated, and ToExtension refuses the rest.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

// Server Name (SNI) Extension
//  The "extension_data" field of this extension contains a
//  "ServerNameList" value (u16 length + entries[]) where the
//  "ServerName" type is an enum { host_name(0), (255) }.
//
// [RFC6066]
internal struct ServerNameExtension : IEquatable<ServerNameExtension>
{
    /// <summary>
    /// Returned when the parsed outer length is zero; it is built from an empty segment, which
    /// passes the constructor loop and so counts as validated.
    /// </summary>
    [Sensitive] private static readonly ServerNameExtension _empty = new ServerNameExtension(Segment<ServerName2>.Empty);

    /// <summary>
    /// Method groups are stored once as static delegates, so RawParser and every list read reuse
    /// the same delegate instances.
    /// </summary>
    [Sensitive] private static readonly Func<Extension, ServerNameExtension> _converter = FromExtension;
    [Sensitive] private static readonly Func<BigEndianReader, ServerName2> _nameReader = ReadName;

    /// <summary>
    /// False only in default(ServerNameExtension), because every constructor path sets it.
    /// </summary>
    [Sensitive] private bool _isValidated;
    [Sensitive] private Segment<ServerName2> _entries;

    public ServerNameExtension(ServerName2 entry)
        : this((Segment<ServerName2>) new[] { entry })
    {
    }

    /// <summary>
    /// One entry without a host name rejects the whole list. An empty segment passes the loop and
    /// yields a validated, empty extension.
    /// </summary>
    public ServerNameExtension(Segment<ServerName2> entries)
        : this()
    {
        foreach (var entry in entries)
        {
            if (!entry.HasHostName)
            {
                throw new ArgumentException("Host name must be valid.");
            }
        }

        _entries = entries;
        _isValidated = true;
    }

    public Segment<ServerName2> Names => _entries;
    public bool IsValidated => _isValidated;

    public bool IsEmpty() => _entries.IsEmpty;

    public bool HasUniqueNames
    {
        get
        {
            // With two or more entries, grouping is by NameType, so two entries of the same type
            // count as duplicates even when their host names differ.
            if (_entries.Count == 0 || _entries.Count == 1) return true;

            return !_entries.GroupBy(e => e.NameType).Any(g => g.Count() > 1);
        }
    }

    public static Func<Extension, ServerNameExtension> RawParser => _converter;

    public static implicit operator Extension(ServerNameExtension sniExtension) => sniExtension.ToExtension();

    public static explicit operator ServerNameExtension(Extension extension) => FromExtension(extension);

    private static ServerNameExtension FromExtension(Extension extension)
    {
        if (extension.Type != ExtensionType.ServerName) throw new InvalidCastException();

        var data = extension.Data;
        using var reader = ReaderFactory.Default.Create(data);
        var length = reader.ReadUInt16();
        // A zero outer length stops here, before the inner length is read.
        if (length == 0) return _empty;
        // Non-zero outer lengths below 4 are rejected; after this check the outer value is not
        // compared against the data again.
        if (length < 4) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        int innerLength = reader.ReadUInt16();

        bool ValidLength(int value)
        {
            return value >= 1;
        }

        bool ValidInnerLength(int value)
        {
            // The data must be exactly the two 2-byte prefixes plus the inner list: an inner
            // length of 9 requires data.Count of 13.
            return 4 + value == data.Count;
        }

        bool ValidBounds(int value)
        {
            return value <= 65535;
        }

        if (!ValidLength(innerLength) || !ValidBounds(innerLength) || !ValidInnerLength(innerLength)) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        var entries = ListReader.ReadSegment(reader, _nameReader, innerLength);

        // Bytes left over after the list make the whole extension invalid.
        if (!ListReader.IsAtEnd(reader)) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        // Parsed entries go through the public constructor, so the host-name rule and the
        // validated flag apply to parsed data as well.
        return new ServerNameExtension(entries);
    }

    public Extension ToExtension()
    {
        if (!IsValidated) ThrowHelper.ThrowNotInitialized<ServerNameExtension>();

        if (_entries.IsEmpty)
        {
            // An empty name list is written as a zero extension length and no body.
            return new TypedExtension<ServerNameExtension>(ExtensionType.ServerName, this, w => w.WriteUInt16(0), 0);
        }

        var entries = Names;
        // Each entry takes 1 type byte, 2 length bytes and its host name. Names of 11 and 7 bytes
        // give 14 + 10 = 24, and adding the 2-byte list prefix makes the extension length 26.
        var payloadLength = (ushort) entries.Aggregate(0, (length, entry) => length + 1 + 2 + entry.HostNameLength);
        var extensionLength = (ushort) (payloadLength + 2);

        // The closure captures the computed lengths and entries, so what it writes matches the
        // length passed to TypedExtension.
        Action<BigEndianWriter> writer = w =>
        {
            w.WriteUInt16(extensionLength);
            w.WriteUInt16(payloadLength);
            foreach (var entry in entries)
            {
                w.WriteByte((byte) entry.NameType);
                w.WriteUInt16((ushort) entry.HostNameLength);
                w.WriteBytes(CodePageProvider.Ascii.GetBytes((string) entry));
            }
        };

        return new TypedExtension<ServerNameExtension>(ExtensionType.ServerName, this, writer, extensionLength);
    }

    /// <summary>
    /// Equality and hashing look only at the entry segment and ignore the validated flag.
    /// </summary>
    public bool Equals(ServerNameExtension other) => Names.Equals(other.Names);

    public override bool Equals(object obj) => obj is ServerNameExtension extension && Equals(extension);

    public override int GetHashCode() => Names.GetHashCode();

    private static ServerName2 ReadName(BigEndianReader reader)
    {
        var nameType = (NameType) reader.ReadByte();
        // Any name type that TlsHelpers.IsNone rejects aborts with a protocol exception rather
        // than a decode error.
        if (!TlsHelpers.IsNone(nameType)) throw new TlsProtocolException("Unsupported SNI name type.");

        int length = reader.ReadUInt16();
        // A zero-length host name is rejected.
        if (length < 1 || length > 65535) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        return new ServerName2(ListReader.ReadBytes(reader, length), nameType);
    }
}
