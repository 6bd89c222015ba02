/*
 * Models the TLS application-layer protocol negotiation extension, either as a list of offered
 * protocol names or as one selected name, and converts it to and from a generic Extension. Parsing
 * enters through the explicit cast or ExtensionParser, which both go to DoParse. DoParse picks the
 * single-name or list reader from the extension's handshake message type. Both readers read the
 * same length-prefixed layout and build the result with one of the two constructors. Serialization
 * goes the other way: the implicit cast calls ToTlsExtension, which picks a writer closure based
 * on HasSelectedProtocol.
 */
using System;
using System.Linq;
using System.Text;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct AlpnExtension : IEquatable<AlpnExtension> {
    [Persisted]
    private bool _hasSelectedProtocol;
    [Persisted]
    private bool _isProtocolList;
    /// <summary>
    /// Stays false in a default-constructed value because only the two constructors set it, and
    /// ToTlsExtension refuses to serialize while it is false.
    /// </summary>
    [Persisted]
    private bool _isConfigured;
    [Persisted]
    private AlertDescription2 _options;
    [Persisted]
    private DataBuffer<string> _protocolNames;
    [Persisted]
    private string _selectedProtocol;

    /// <summary>
    /// A null list is rejected with ArgumentException; otherwise the value is marked as a
    /// configured list with no selected protocol.
    /// </summary>
    public AlpnExtension(DataBuffer<string> protocolNames, AlertDescription2 options)
        : this() {
        if (protocolNames.IsNull) {
            throw new ArgumentException("appProtocolNames");
        } else {
            this._options = options;
            this._protocolNames = protocolNames;
            this._isProtocolList = true;
            this._hasSelectedProtocol = false;
            this._isConfigured = true;
        }
    }

    /// <summary>
    /// Sets only _selectedProtocol, leaving _protocolNames at its default, so this form carries no
    /// protocol list.
    /// </summary>
    public AlpnExtension(string selectedAppProtocol, AlertDescription2 options)
        : this() {
        this._options = options;
        this._selectedProtocol = selectedAppProtocol;
        this._isProtocolList = false;
        this._hasSelectedProtocol = true;
        this._isConfigured = true;
    }

    public AlertDescription2 Options {
        get {
            return this._options;
        }
    }

    public DataBuffer<string> ProtocolNames {
        get {
            return this._protocolNames;
        }
    }

    public bool IsProtocolList {
        get {
            return this._isProtocolList;
        }
    }

    public bool HasSelectedProtocol {
        get {
            return this._hasSelectedProtocol;
        }
    }

    public bool IsConfigured {
        get {
            return this._isConfigured;
        }
    }

    public string SelectedProtocol {
        get {
            return this._selectedProtocol;
        }
    }

    public static Func<Extension, AlpnExtension> ExtensionParser {
        get {
            return _parser;
        }
    }

    public static implicit operator Extension(AlpnExtension appLayerProtocolNegotiationExtensionExtension) {
        return appLayerProtocolNegotiationExtensionExtension.ToTlsExtension();
    }

    public static explicit operator AlpnExtension(Extension extension) {
        return DoParse(extension);
    }

    private static AlpnExtension DoParse(Extension extension) {
        if (extension.Type != ExtensionType.ApplicationLayerProtocolNegotiation) {
            throw new InvalidCastException();
        }

        var rawData = extension.ExtensionData;
        AlertDescription2 messageType = extension.HandshakeMessageType;

        // Any message type other than AlertDescription2.UnexpectedMessage is read as a single
        // selected protocol, and only that one value leads to the list reader; the message type
        // also becomes the result's Options.
        if (messageType != AlertDescription2.UnexpectedMessage) {
            return ParseSelectedProtocol(rawData, messageType);
        } else {
            return ParseProtocolList(rawData, messageType);
        }
    }

    public Extension ToTlsExtension() {
        if (!this.IsConfigured) {
            ExceptionHelper.ThrowInvalidState<AlpnExtension>();
        }

        ushort length;
        // The chosen factory also reports, through length, the body size it will write, and that
        // size is passed to TypedExtension along with the writer.
        Action<PacketWriter> write = this.HasSelectedProtocol ? this.CreateSelectedProtocolWriter(out length) : this.CreateProtocolListWriter(out length);
        return new TypedExtension<AlpnExtension>(ExtensionType.ApplicationLayerProtocolNegotiation, this, write, this._options, length);
    }

    /// <summary>
    /// Options takes no part in equality, and names are compared through their joined string form,
    /// so two values that differ only in Options are equal.
    /// </summary>
    public bool Equals(AlpnExtension other) {
        return this.IsProtocolList == other.IsProtocolList && this.HasSelectedProtocol == other.HasSelectedProtocol && this.IsConfigured == other.IsConfigured && this.GetProtocolNameString().Equals(other.GetProtocolNameString());
    }

    public override bool Equals(object obj) {
        if (obj is AlpnExtension) {
            return this.Equals((AlpnExtension)obj);
        } else {
            return false;
        }
    }

    public override int GetHashCode() {
        // Hashes the same joined string and flags that Equals compares, mixing them with the
        // multiplier 397 so the hash stays consistent with Equals.
        return (((((this.GetProtocolNameString().GetHashCode() * 397) ^ this.IsProtocolList.GetHashCode()) * 397) ^ this.HasSelectedProtocol.GetHashCode()) * 397) ^ this.IsConfigured.GetHashCode();
    }

    public override string ToString() {
        string protocols = this.GetProtocolNameString();
        if (this.HasSelectedProtocol) {
            return StringFormatter.Format("SelectedProtocol: {0}", new object[] { this.SelectedProtocol });
        } else {
            return StringFormatter.Format("Protocols: {0}", new object[] { protocols });
        }
    }

    /// <summary>
    /// Reads the same layout as the list form: a leading uint16 checked by ValidateLength, a uint16
    /// list length, and then the length-prefixed names. It also requires exactly one name and no
    /// bytes left over.
    /// </summary>
    private static AlpnExtension ParseSelectedProtocol(DataBuffer<byte> rawData, AlertDescription2 options) {
        string selectedProtocol;
        using (IBufferedReader buffer = ReaderPool.Shared.Encode(rawData)) {
            ValidateLength(buffer.ReadUInt16());
            ushort totalProtocolLength = buffer.ReadUInt16();
            DataBuffer<string> protocolNames = ParseAppProtocolNamesList(buffer, totalProtocolLength);
            if (protocolNames.Count != 1) {
                throw new TlsIllegalParameterException("AppLayerProtocolNegotiation extension - only one selected application protocol is allowed.");
            }

            selectedProtocol = protocolNames.First();
            if (!ReaderExtensions.IsAtEnd(buffer)) {
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
            }
        }
        return new AlpnExtension(selectedProtocol, options);
    }

    private static string DecodeUtf8ProtocolName(byte[] protocolBytes) {
        return TextEncodings.Utf8.GetString(protocolBytes);
    }

    private static AlpnExtension ParseProtocolList(DataBuffer<byte> rawData, AlertDescription2 options) {
        string[] protocolNames;
        using (IBufferedReader buffer = ReaderPool.Shared.Encode(rawData)) {
            ValidateLength(buffer.ReadUInt16());
            ushort totalProtocolLength = buffer.ReadUInt16();
            DataBuffer<string> maybeProtocolNames = ParseAppProtocolNamesList(buffer, totalProtocolLength);
            protocolNames = maybeProtocolNames.ToArray();
            if (!ReaderExtensions.IsAtEnd(buffer)) {
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
            }
        }
        return new AlpnExtension((DataBuffer<string>)protocolNames, options);
    }

    private static string ReadProtocolString(IBufferedReader buffer) {
        // Each name is one length byte from 1 to 255 followed by that many UTF-8 bytes; for
        // example, "h2" is 0x02 followed by its two bytes.
        var utf8Length = buffer.ReadByte();
        EnsureNonZeroUtf8Length(utf8Length);
        return DecodeUtf8ProtocolName(buffer.ReadBytes(utf8Length));
    }

    private string GetProtocolNameString() {
        if (this.HasSelectedProtocol) {
            return this.SelectedProtocol;
        } else {
            // Every name, including the last, is followed by a line break, so ["a","b"] becomes
            // "a", newline, "b", newline; this string drives Equals, GetHashCode and ToString.
            return this.ProtocolNames
                .Aggregate(new StringBuilder(), (builder, item) => builder.AppendLine(item))
                .ToString();
        }
    }

    private Action<PacketWriter> CreateProtocolListWriter(out ushort length) {
        // Peek runs the 1-to-255 byte check on each encoded name as it passes, and ToArray forces
        // all the checks before any length is summed.
        DataBuffer<byte>[] array = EnumerableExtensions.Peek(this.ProtocolNames.Select(EncodeUtf8), bytes => EnsureNonZeroUtf8Length(bytes.Count)).ToArray();
        // Each name costs its byte count plus one length byte; "h2" and "http/1.1" give 3 + 9 =
        // 12, so totalLength is 14.
        int protocolLength = array.Sum(bytes => bytes.Count + 1);
        ushort totalLength = (ushort)(protocolLength + 2);
        ValidateLength(totalLength);
        length = totalLength;
        // The closure captures the encoded array and both lengths, so it writes totalLength, then
        // the list length, then each name as a count byte followed by its bytes.
        return writeBuffer => {
            writeBuffer.WriteUInt16(totalLength);
            writeBuffer.WriteUInt16((ushort)protocolLength);
            EnumerableExtensions.ForEach(array, bytes => {
                writeBuffer.WriteByte((byte)bytes.Count);
                PacketWriterExtensions.WriteBuffer(writeBuffer, bytes);
            });
        };
    }

    private Action<PacketWriter> CreateSelectedProtocolWriter(out ushort length) {
        DataBuffer<byte> protocolNameUtf8 = EncodeUtf8(this.SelectedProtocol);
        EnsureNonZeroUtf8Length(protocolNameUtf8.Count);
        // For "h2": the name is 2 bytes, protoLength is 3 with its length byte, and protocolLength
        // is 5 once the 2-byte list length is added.
        int protoLength = protocolNameUtf8.Count + 1;
        ushort protocolLength = (ushort)(protoLength + 2);
        ValidateLength(protocolLength);
        length = protocolLength;
        return writeBuffer => {
            writeBuffer.WriteUInt16(protocolLength);
            writeBuffer.WriteUInt16((ushort)protoLength);
            writeBuffer.WriteByte((byte)protocolNameUtf8.Count);
            PacketWriterExtensions.WriteBuffer(writeBuffer, protocolNameUtf8);
        };
    }

    private static DataBuffer<string> ParseAppProtocolNamesList(IBufferedReader buffer, int length) {
        return ReaderExtensions.ReadExtensionList<string>(buffer, ReadUtf8String, length);
    }

    private static void ValidateLength(int length) {
        // Any value below 2 throws TlsDecodeErrorException; both parsers and both writers use this
        // check on the outer length.
        if ((length > ushort.MaxValue) || (length < 2)) {
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        }
    }

    private static DataBuffer<byte> EncodeUtf8(string protocolName) {
        return (DataBuffer<byte>)TextEncodings.Utf8.GetBytes(protocolName);
    }

    private static void EnsureNonZeroUtf8Length(int length) {
        // A name must encode to 1 to 255 bytes because its length is written and read as a single
        // byte.
        if ((length > byte.MaxValue) || (length < 1)) {
            throw new TlsDecodeErrorException("AppLayerProtocolNegotiation extension - invalid length of the utf8 encoded protocol name.");
        }
    }
    /// <summary>
    /// Cached delegate that ParseAppProtocolNamesList passes to ReadExtensionList to read each
    /// name.
    /// </summary>
    [Persisted]
    private static Func<IBufferedReader, string> ReadUtf8String = new Func<IBufferedReader, string>(ReadProtocolString);
    [Persisted]
    private static Func<Extension, AlpnExtension> _parser = new Func<Extension, AlpnExtension>(DoParse);
}
