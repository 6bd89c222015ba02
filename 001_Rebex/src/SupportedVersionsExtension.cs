/*
 * Converts the supported versions extension between raw and typed form, in two shapes: a list of
 * 2-byte versions or a single version. FromExtension chooses the shape from the extension's
 * handshake type. ServerHello data is read as one version, and every other handshake type as a
 * list. ToExtension chooses the writer from IsSingle and passes the stored handshake type and the
 * computed length to TypedExtension. Both constructors mark the value validated, so ToExtension
 * refuses only default instances.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

// Supported Versions Extension
//  The versions entries are ProtocolVersion values of 2 octets each.
internal struct SupportedVersionsExtension : IEquatable<SupportedVersionsExtension>
{
    [Sensitive] private static readonly Func<Extension, SupportedVersionsExtension> _converter = FromExtension;
    [Sensitive] private static readonly Func<BigEndianReader, ProtocolVersion> _versionCode = ReadVersion;

    /// <summary>
    /// Stored only so that ToExtension can pass it through to TypedExtension; Equals and
    /// GetHashCode ignore it.
    /// </summary>
    [Sensitive] private readonly HandshakeType _handshakeType;
    [Sensitive] private readonly Segment<ProtocolVersion> _versions;
    /// <summary>
    /// Set only by the single-version constructor. In the list form it keeps its default value,
    /// which still takes part in Equals and GetHashCode.
    /// </summary>
    [Sensitive] private readonly ProtocolVersion _version;
    [Sensitive] private readonly bool _hasVersionList;
    [Sensitive] private readonly bool _isSingle;
    [Sensitive] private readonly bool _isValidated;

    public SupportedVersionsExtension(Segment<ProtocolVersion> versions, HandshakeType handshakeType)
        : this()
    {
        // An empty list is rejected, so the list form holds at least one version.
        if (versions.IsEmpty) throw new ArgumentNullException(nameof(versions));

        _handshakeType = handshakeType;
        _versions = versions;
        _isValidated = true;
        _isSingle = false;
        _hasVersionList = true;
    }

    /// <summary>
    /// Single-version form, marked by IsSingle, which ToExtension uses to choose the 2-byte
    /// writer.
    /// </summary>
    public SupportedVersionsExtension(ProtocolVersion version, HandshakeType handshakeType)
        : this()
    {
        _handshakeType = handshakeType;
        _version = version;
        _isValidated = true;
        _isSingle = true;
        _hasVersionList = false;
    }

    public Segment<ProtocolVersion> Versions => _versions;
    public ProtocolVersion SingleVersion => _version;
    public bool HasVersionList => _hasVersionList;
    public bool IsSingle => _isSingle;
    public bool IsValidated => _isValidated;

    public static Func<Extension, SupportedVersionsExtension> RawParser => _converter;

    public static implicit operator Extension(SupportedVersionsExtension supportedVersionsExtension) => supportedVersionsExtension.ToExtension();

    public static explicit operator SupportedVersionsExtension(Extension extension) => FromExtension(extension);

    private static SupportedVersionsExtension FromExtension(Extension extension)
    {
        if (extension.Type != ExtensionType.SupportedVersions) throw new InvalidCastException();

        var data = extension.Data;
        var handshakeType = extension.HandshakeType;

        return handshakeType != HandshakeType.ServerHello
            ? FromDataForClient(data, handshakeType)
            : FromDataForServer(data, handshakeType);
    }

    private static SupportedVersionsExtension FromDataForClient(Segment<byte> data, HandshakeType handshakeType)
    {
        using var reader = ReaderFactory.Default.Create(data);
        var length = reader.ReadUInt16();
        // The outer 16-bit length is range-checked, but it is not compared with the one-byte list
        // length that follows.
        if (length < 2 || length > 254) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        var versionsLength = reader.ReadByte();
        // The list length must be even because each version takes 2 bytes: a length of 6 gives a
        // count of 3 versions.
        if (!ValidLength(versionsLength)) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        var versionsCount = versionsLength / 2;
        var versions = ListReader.ReadArray(reader, _versionCode, versionsCount);

        // Bytes left over after the versions make the data invalid.
        if (!ListReader.IsAtEnd(reader)) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        return new SupportedVersionsExtension((Segment<ProtocolVersion>) versions, handshakeType);
    }

    /// <summary>
    /// Each version is one 16-bit value cast to ProtocolVersion, with no check against known
    /// versions.
    /// </summary>
    private static ProtocolVersion ReadVersion(BigEndianReader reader) => (ProtocolVersion) reader.ReadUInt16();

    private static bool ValidLength(byte length) => length % 2 == 0;

    private static SupportedVersionsExtension FromDataForServer(Segment<byte> data, HandshakeType handshakeType)
    {
        var reader = ReaderFactory.Default.Create(data);
        var length = reader.ReadUInt16();
        if (length < 2 || length > 254) throw new DecodeException("Invalid raw (byte[]) data for extension.");

        // The server form reads the length and then exactly one version after it.
        return new SupportedVersionsExtension((ProtocolVersion) reader.ReadUInt16(), handshakeType);
    }

    public Extension ToExtension()
    {
        if (!IsValidated) ThrowHelper.ThrowNotInitialized<SupportedVersionsExtension>();

        ushort length;
        // Each maker reports through the out parameter the extension length its writer will emit.
        var writer = IsSingle ? MakeSingleWriter(out length) : MakeWriter(out length);
        return new TypedExtension<SupportedVersionsExtension>(ExtensionType.SupportedVersions, this, writer, _handshakeType, length);
    }

    private Action<BigEndianWriter> MakeWriter(out ushort length)
    {
        var versions = Versions;
        // Three versions give a 6-byte list, which follows a 1-byte list length, so the extension
        // length is 7.
        var payloadLength = versions.Count * 2;
        var extensionLength = (ushort) (payloadLength + 1);
        length = extensionLength;

        return writer;

        // This local function becomes the returned delegate. It writes the extension length, the
        // list length and then each version in order.
        void writer(BigEndianWriter w)
        {
            w.WriteUInt16(extensionLength);
            w.WriteByte((byte) payloadLength);
            versions.ForEach(version => w.WriteUInt16((ushort) version));
        }
    }

    private Action<BigEndianWriter> MakeSingleWriter(out ushort length)
    {
        var version = SingleVersion;
        // The single form always declares 2 bytes and writes 2 as its prefix, followed by the one
        // version.
        length = 2;

        return writer;

        void writer(BigEndianWriter w)
        {
            w.WriteUInt16(2);
            w.WriteUInt16((ushort) version);
        }
    }

    /// <summary>
    /// Every stored field except the handshake type is compared, so the same versions from
    /// different handshakes count as equal.
    /// </summary>
    public bool Equals(SupportedVersionsExtension other)
    {
        return Versions.Equals(other.Versions)
            && SingleVersion == other.SingleVersion
            && HasVersionList == other.HasVersionList
            && IsSingle == other.IsSingle
            && IsValidated == other.IsValidated;
    }

    public override bool Equals(object obj) => obj is SupportedVersionsExtension extension && Equals(extension);

    public override int GetHashCode() => (((Versions.GetHashCode() * 397 ^ (ushort) SingleVersion) * 397 ^ HasVersionList.GetHashCode()) * 397 ^ IsSingle.GetHashCode()) * 397 ^ IsValidated.GetHashCode();
}
