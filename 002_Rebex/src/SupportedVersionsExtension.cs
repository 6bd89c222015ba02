/*
 * Converts the TLS supported versions extension between raw Extension data and one of two forms: a
 * version list, or a single selected version. ConvertFromRawData picks the parser from the
 * extension's HandshakeMessageType. AlertDescription2.BadRecordMac selects the single-version
 * parser, and every other value selects the list parser. ToExtension goes the other way: it picks
 * CreateSingleWriter or CreateVersionsWriter by IsSingle. It wraps the deferred writer and its
 * precomputed length in a TypedExtension that also carries ForMessage.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// The Supported Versions extension, which indicates which versions of TLS the client is willing to negotiate.
/// </summary>
/// <code>
/// struct {
///     select (Handshake.msg_type) {
///         case client_hello:
///             ProtocolVersion versions&lt;2..254&gt;;
///         case server_hello: /&#42; and HelloRetryRequest &#42;/
///             ProtocolVersion selected_version;
///     };
/// } SupportedVersions;
/// </code>
internal readonly struct SupportedVersionsExtension : IEquatable<SupportedVersionsExtension>
{
    public SupportedVersionsExtension(DataBuffer<ProtocolVersion> versions, AlertDescription2 forMessage)
        : this()
    {
        // An empty version list is rejected here, so every list-form instance holds at least one
        // version.
        if (versions.IsEmpty)
            throw new ArgumentNullException(nameof(versions));

        this.ForMessage = forMessage;
        this.Versions = versions;
        this.IsValidated = true;
        this.IsSingle = false;
        this.HasVersionList = true;
    }

    /// <summary>
    /// Initializes new supported versions extension for ServerHello or HelloRetryRequest messages.
    /// </summary>
    public SupportedVersionsExtension(ProtocolVersion version, AlertDescription2 forMessage)
        : this()
    {
        // Versions keeps its default value in this form. IsSingle is what later steers ToExtension
        // to the single-version writer.
        this.IsValidated = true;
        this.IsSingle = true;
        this.HasVersionList = false;
        this.Selected = version;
        this.ForMessage = forMessage;
    }

    /// <summary>
    /// Kept only to pass on to TypedExtension. It takes no part in Equals or GetHashCode.
    /// </summary>
    private AlertDescription2 ForMessage { get; }

    /// <summary>
    /// List of versions that are supported by the sender of client message.
    /// </summary>
    public DataBuffer<ProtocolVersion> Versions { get; }

    /// <summary>
    /// Exactly one version by the server, used when creating a ServerHello or HelloRetryRequest handshake messages.
    /// </summary>
    public ProtocolVersion Selected { get; }

    public bool HasVersionList { get; }

    public bool IsSingle { get; }

    /// <summary>
    /// False only for default(SupportedVersionsExtension). Both constructors set it, and
    /// ToExtension throws without it.
    /// </summary>
    public bool IsValidated { get; }

    public bool Equals(SupportedVersionsExtension other) =>
        this.Versions.Equals(other.Versions) && this.Selected == other.Selected && this.HasVersionList == other.HasVersionList &&
        this.IsSingle == other.IsSingle && this.IsValidated == other.IsValidated;

    public override bool Equals(object obj) => !(obj is null) && obj is SupportedVersionsExtension && Equals((SupportedVersionsExtension) obj);

    /// <summary>
    /// Combines the fields in the same order as Equals, multiplying by 397 before each XOR.
    /// </summary>
    public override int GetHashCode() => ((((this.Versions.GetHashCode() * 397 ^ (ushort) this.Selected) * 397 ^ this.HasVersionList.GetHashCode()) * 397 ^ this.IsSingle.GetHashCode()) * 397 ^ this.IsValidated.GetHashCode());

    public static Func<Extension, SupportedVersionsExtension> FromExtensionFactory { get; } = ConvertFromRawData;

    private static Func<IBufferedReader, ProtocolVersion> ParseVersionFunc { get; } = ParseVersionFromByteArray;

    public static implicit operator Extension(SupportedVersionsExtension supportedVersionsExtension) => supportedVersionsExtension.ToExtension();

    public static explicit operator SupportedVersionsExtension(Extension extension) => ConvertFromRawData(extension);

    private static SupportedVersionsExtension ConvertFromRawData(Extension extension)
    {
        if (extension.Type != ExtensionType.SupportedVersions)
            throw new InvalidCastException();

        var d = extension.ExtensionData;
        var forMessage = extension.HandshakeMessageType;

        return forMessage != AlertDescription2.BadRecordMac ? ConvertClientHello(d, forMessage) : ConvertServerHelloOrHelloRetryRequest(d, forMessage);
    }

    private static SupportedVersionsExtension ConvertClientHello(DataBuffer<byte> data, AlertDescription2 forMessage)
    {
        var reader = ReaderPool.Shared.Encode(data);
        ProtocolVersion[] versions;
        try
        {
            // The length word is read as a signed Int16 and must fall within 2 to 254. It is
            // compared with neither the list byte nor the buffer size.
            var overallLength = reader.ReadInt16();
            if (overallLength < 2 || overallLength > 254)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            var listLength = reader.ReadByte();
            // Versions are two bytes each, so an odd list length cannot describe whole versions.
            if (IsOddNumber(listLength))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            // Each version is two bytes long
            var listCount = listLength / 2;

            // Two versions serialize as length word 5, list byte 4 and two version words, seven
            // bytes in all. Here 4 / 2 gives two reads, after which the reader is at the end.
            versions = ReaderExtensions.ReadArray(reader, ParseVersionFunc, listCount);
            if (!ReaderExtensions.IsAtEnd(reader))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        }
        finally
        {
            // The pooled reader is released even when a decode check throws.
            if (!(reader is null)) reader.Dispose();
        }

        return new SupportedVersionsExtension((DataBuffer<ProtocolVersion>) versions, forMessage);
    }

    private static ProtocolVersion ParseVersionFromByteArray(IBufferedReader reader) => (ProtocolVersion) reader.ReadUInt16();

    private static bool IsOddNumber(byte number) => (number % 2) != 0;

    private static SupportedVersionsExtension ConvertServerHelloOrHelloRetryRequest(DataBuffer<byte> data, AlertDescription2 forMessage)
    {
        var reader = ReaderPool.Shared.Encode(data);
        short length = reader.ReadInt16();

        // The length word must be 2 to 254. Only the single version word after it is read, and
        // bytes beyond that word are not examined.
        if (length < 2 || length > 254)
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        var versionWord = (ProtocolVersion) reader.ReadUInt16();

        return new SupportedVersionsExtension(versionWord, forMessage);
    }

    public Extension ToExtension()
    {
        if (!this.IsValidated)
            ExceptionHelper.ThrowInvalidState<SupportedVersionsExtension>();

        ushort extLength;
        // The chosen writer reports, through extLength, the value it will write as its leading
        // length word.
        Action<PacketWriter> writeData = this.IsSingle ? this.CreateSingleWriter(out extLength) : this.CreateVersionsWriter(out extLength);

        return new TypedExtension<SupportedVersionsExtension>(ExtensionType.SupportedVersions, this, writeData, this.ForMessage, extLength);
    }

    private Action<PacketWriter> CreateVersionsWriter(out ushort length)
    {
        var versions = this.Versions;
        var size = versions.Count * 2;
        // 1 byte is required for storing length
        var extLength = (ushort) (size + 1);
        length = extLength;
        // The local function captures versions, size and extLength, so the writer emits the
        // lengths computed here even when invoked later.
        return block;

        void block(PacketWriter writer)
        {
            writer.WriteWord(extLength);
            // The list length byte counts version bytes, not versions: three versions write 6.
            writer.WriteByte((byte) size);

            versions.ForEach(q => writer.WriteWord((ushort) q));
        }
    }

    private Action<PacketWriter> CreateSingleWriter(out ushort length)
    {
        var version = this.Selected;
        // The reported length 2 matches the length word written below, which counts only the
        // version word that follows it.
        length = 2;

        return writer =>
        {
            writer.WriteWord(2);
            writer.WriteWord((ushort) version);
        };
    }
}
