/*
 * Models the TLS application-layer protocol negotiation extension in two shapes: a list of offered
 * protocol names for a ClientHello, or one selected name for any other handshake message. Parse
 * turns a generic Extension into this struct, choosing the shape from the extension's handshake
 * type. ToExtension goes the other way: it returns the byte length and a deferred writer that will
 * emit the bytes later. Both directions share one layout: a two-byte outer length, a two-byte list
 * length, then each name as one length byte followed by its ASCII bytes. A default-constructed
 * value has isInitialized false, and ToExtension refuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct AppLayerProtocolNegotiationExtension : IEquatable<AppLayerProtocolNegotiationExtension>
{
    private const string InvalidProtocolNameLengthMessage = "AppLayerProtocolNegotiation extension - invalid length of the utf8 encoded protocol name.";
    private const string OnlyOneProtocolAllowedMessage = "AppLayerProtocolNegotiation extension - only one selected application protocol is allowed.";

    [Sensitive]
    private readonly HandshakeType handshakeType;
    [Sensitive]
    private readonly Segment<string> protocolNames;
    [Sensitive]
    private readonly bool hasProtocolList;
    [Sensitive]
    private readonly bool hasSelectedProtocol;
    /// <summary>
    /// Only the two constructors set this to true, so it tells a real value apart from
    /// default(AppLayerProtocolNegotiationExtension).
    /// </summary>
    [Sensitive]
    private readonly bool isInitialized;
    [Sensitive]
    private readonly string selectedAppProtocol;

    /// <summary>
    /// Held in static fields so the same delegate instance is handed out on every call rather than
    /// converted from the method group each time.
    /// </summary>
    [Sensitive]
    private static readonly Func<BigEndianReader, string> protocolNameReader = ReadProtocolString;
    [Sensitive]
    private static readonly Func<Extension, AppLayerProtocolNegotiationExtension> extensionFactory = Parse;

    /// <summary>
    /// This is the list form: the segment must hold at least one name, and the selected protocol
    /// stays null.
    /// </summary>
    public AppLayerProtocolNegotiationExtension(Segment<string> appProtocolNames, HandshakeType handshakeType) {
        if (appProtocolNames.IsEmpty) throw new ArgumentException(nameof(appProtocolNames));
        this.handshakeType = handshakeType;
        protocolNames = appProtocolNames;
        hasProtocolList = true;
        hasSelectedProtocol = false;
        isInitialized = true;
        selectedAppProtocol = null;
    }

    /// <summary>
    /// This is the single-selection form: the protocol list is left at its default value and
    /// HasProtocolList is false.
    /// </summary>
    public AppLayerProtocolNegotiationExtension(string selectedAppProtocol, HandshakeType handshakeType) {
        if (string.IsNullOrEmpty(nameof(selectedAppProtocol))) throw new ArgumentException(nameof(selectedAppProtocol));
        this.handshakeType = handshakeType;
        protocolNames = default;
        hasProtocolList = false;
        hasSelectedProtocol = true;
        isInitialized = true;
        this.selectedAppProtocol = selectedAppProtocol;
    }

    public HandshakeType HandshakeContext => handshakeType;

    public Segment<string> ProtocolNames => protocolNames;

    public bool HasProtocolList => hasProtocolList;

    public bool HasSelectedProtocol => hasSelectedProtocol;

    public bool IsInitialized => isInitialized;

    public string SelectedProtocol => selectedAppProtocol;

    public static Func<Extension, AppLayerProtocolNegotiationExtension> ExtensionFactory => extensionFactory;

    /// <summary>
    /// The explicit cast goes through Parse, so casting a wrong extension type throws
    /// InvalidCastException.
    /// </summary>
    public static explicit operator AppLayerProtocolNegotiationExtension(Extension extension) {
        return Parse(extension);
    }

    public static implicit operator Extension(AppLayerProtocolNegotiationExtension appLayerProtocolNegotiationExtensionExtension) {
        return appLayerProtocolNegotiationExtensionExtension.ToExtension();
    }

    /// <summary>
    /// Only ClientHello yields the list form; every other handshake type is read as exactly one
    /// selected protocol.
    /// </summary>
    static private AppLayerProtocolNegotiationExtension Parse(Extension extension)
    {
        if (extension.Type != ExtensionType.ApplicationLayerProtocolNegotiation)
        {
            throw new InvalidCastException();
        }

        var raw = extension.Data;
        var handshakeType = extension.HandshakeType;
        if (handshakeType == HandshakeType.ClientHello)
        {
            return ParseExtensionFromClientHello(raw, handshakeType);
        }

        return ParseExtensionFromServerHello(raw, handshakeType);
    }

    public Extension ToExtension()
    {
        if (!IsInitialized)
        {
            ThrowHelper.NotSupported<AppLayerProtocolNegotiationExtension>();
        }

        // The server layout is chosen whenever a selected protocol is set; otherwise the name list
        // is written.
        ushort length;
        Action<BigEndianWriter> writer = HasSelectedProtocol
            ? ToServerHelloExtension(out length)
            : ToClientHelloExtension(out length);

        return new TypedExtension<AppLayerProtocolNegotiationExtension>(ExtensionType.ApplicationLayerProtocolNegotiation, this, writer, handshakeType, length);
    }

    public bool Equals(AppLayerProtocolNegotiationExtension other)
    {
        // GetHashCode mixes the same four inputs, so values that compare equal here also hash
        // alike.
        return hasProtocolList == other.hasProtocolList &&
            hasSelectedProtocol == other.hasSelectedProtocol &&
            isInitialized == other.isInitialized &&
            GetProtocolsAsString().Equals(other.GetProtocolsAsString());
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        return obj is AppLayerProtocolNegotiationExtension && Equals((AppLayerProtocolNegotiationExtension)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Each step multiplies by 397 and XORs in the next field; unchecked lets the
            // multiplication wrap instead of throwing.
            var hashCode = GetProtocolsAsString().GetHashCode();
            hashCode = (hashCode * 397) ^ hasProtocolList.GetHashCode();
            hashCode = (hashCode * 397) ^ hasSelectedProtocol.GetHashCode();
            hashCode = (hashCode * 397) ^ isInitialized.GetHashCode();
            return hashCode;
        }
    }

    public override string ToString()
    {
        var protocols = GetProtocolsAsString();
        // The protocols string is computed in both branches, though only the list branch prints
        // it.
        return HasSelectedProtocol
          ? $"SelectedProtocol: {SelectedProtocol}"
          : $"Protocols: {protocols}";
    }

    static private AppLayerProtocolNegotiationExtension ParseExtensionFromClientHello(Segment<byte> raw, HandshakeType handshakeType)
    {
        using (var reader = ReaderFactory.Instance.Create(raw))
        {
            // The outer two-byte length is checked only for the range 2 to 65535, so 0 and 1 are
            // rejected here.
            ThrowIfInvalidLength(reader.ReadUInt16());

            var protocolListLength = reader.ReadUInt16();
            // Names come from the next protocolListLength bytes; any bytes left after them fail
            // the end-of-stream check below.
            string[] appProtocolNames = ReadProtocolNames(reader, protocolListLength).ToArray();

            if (!ListReader.IsEndOfStream(reader))
            {
                throw new DecodeException("Invalid raw (byte[]) data for extension.");
            }

            return new AppLayerProtocolNegotiationExtension((Segment<string>)appProtocolNames, handshakeType);
        }
    }

    static private AppLayerProtocolNegotiationExtension ParseExtensionFromServerHello(Segment<byte> raw, HandshakeType handshakeType)
    {
        using (var reader = ReaderFactory.Instance.Create(raw))
        {
            ThrowIfInvalidLength(reader.ReadUInt16());

            var protocolListLength = reader.ReadUInt16();
            var protocol = ReadProtocolNames(reader, protocolListLength);

            // The server's reply must name exactly one protocol, so zero or several names raise
            // TlsProtocolException rather than DecodeException.
            if (protocol.Length != 1)
            {
                throw new TlsProtocolException(OnlyOneProtocolAllowedMessage);
            }

            string selectedAppProtocol = protocol.First();

            if (!ListReader.IsEndOfStream(reader))
            {
                throw new DecodeException("Invalid raw (byte[]) data for extension.");
            }

            return new AppLayerProtocolNegotiationExtension(selectedAppProtocol, handshakeType);
        }
    }

    static private Segment<string> ReadProtocolNames(BigEndianReader reader, int protocolListLength) {
        return ListReader.ReadList<string>(reader, protocolNameReader, protocolListLength);
    }

    static private string ReadProtocolString(BigEndianReader source)
    {
        // One length byte caps a name at 255 bytes, and a zero length is rejected before any name
        // bytes are read.
        var protocolNameLength = source.ReadByte();
        IsSelectedProtocolLengthInRange(protocolNameLength);

        var selectedAppProtocol = DecodeAscii(source.ReadBytes(protocolNameLength));
        return selectedAppProtocol;
    }

    static private string DecodeAscii(byte[] selectedAppProtocol) {
        return CodePageProvider.Ascii.GetString(selectedAppProtocol);
    }

    /// <summary>
    /// Produces text used for equality, hashing and ToString: the list form puts a line terminator
    /// after every name, so "h2" and "http/1.1" become two terminated lines, while the selected
    /// form returns the bare name.
    /// </summary>
    private string GetProtocolsAsString()
    {
        if (!HasSelectedProtocol)
        {
            var acc = ProtocolNames;
            return acc.Aggregate(new StringBuilder(), (sb, e) => sb.AppendLine(e)).ToString();
        }

        return SelectedProtocol;
    }

    /// <summary>
    /// Encodes each name as ASCII and checks that its length is from 1 to 255; ToArray runs the
    /// sequence once, so the checks happen before the writer is returned.
    /// </summary>
    private Action<BigEndianWriter> ToClientHelloExtension(out ushort length) {
        var encodedNames = EnumerableExtensions.Peek(
                ((IEnumerable<string>)ProtocolNames).Select(ToSegment),
                name => IsSelectedProtocolLengthInRange(name.Length))
            .ToArray();
        // Each item costs its bytes plus one length byte: "h2" and "http/1.1" give 3 + 9 = 12, so
        // listLength is 14 and the writer emits 14, 12, then 0x02 "h2" and 0x08 "http/1.1".
        var totalItemsBytes = encodedNames.Sum(item => item.Length + 1);
        var listLength = (ushort)(totalItemsBytes + 2);
        ThrowIfInvalidLength(listLength);
        length = listLength;
        // The lambda captures the encoded names and both lengths, so nothing is encoded again when
        // the writer runs.
        return wtr => {
            wtr.WriteUInt16(listLength);
            wtr.WriteUInt16((ushort)totalItemsBytes);
            EnumerableExtensions.ForEach(encodedNames, protocol => {
                wtr.WriteByte((byte)protocol.Length);
                PacketWriteExtensions.WriteSegments(wtr, protocol);
            });
        };
    }

    private Action<BigEndianWriter> ToServerHelloExtension(out ushort length)
    {
        var encodedProtocol = ToSegment(SelectedProtocol);
        IsSelectedProtocolLengthInRange(encodedProtocol.Length);
        // For "h2" this is 2 + 1 = 3, and listLength is 5, the same bytes a one-item client list
        // would produce.
        var selectedProtocolByteLength = encodedProtocol.Length + 1;
        var listLength = (ushort)(selectedProtocolByteLength + 2);
        ThrowIfInvalidLength(listLength);
        length = listLength;
        return wtr => {
            wtr.WriteUInt16(listLength);
            wtr.WriteUInt16((ushort)selectedProtocolByteLength);
            wtr.WriteByte((byte)encodedProtocol.Length);
            PacketWriteExtensions.WriteSegments(wtr, encodedProtocol);
        };
    }

    static private void ThrowIfInvalidLength(int length)
    {
        var min = 2;

        if (length < min || length > 65535)
        {
            throw new DecodeException("Invalid raw (byte[]) data for extension.");
        }
    }

    static private Segment<byte> ToSegment(string s) {
        return (Segment<byte>)CodePageProvider.Ascii.GetBytes(s);
    }

    /// <summary>
    /// Returns nothing; a length outside 1 to 255 throws DecodeException on the serialization path
    /// as well as on parsing.
    /// </summary>
    static private void IsSelectedProtocolLengthInRange(int selectedProtocolLength)
    {
        var min = 1;

        if (selectedProtocolLength < min || selectedProtocolLength > 255)
        {
            throw new DecodeException(InvalidProtocolNameLengthMessage);
        }
    }
}
