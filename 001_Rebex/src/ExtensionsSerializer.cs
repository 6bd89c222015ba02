using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>Validation rules for TLS extensions</summary>
internal class ExtensionRules2
{
    #region PRIVATE FIELDS

    /// <summary>Extension types allowed in each handshake message type</summary>
    private static readonly Dictionary<HandshakeType, List<ExtensionType>> _validationRules = new Dictionary<HandshakeType, List<ExtensionType>>()
    {
        {HandshakeType.ClientHello, new List<ExtensionType>() { ExtensionType.ServerName, ExtensionType.MaxFragmentLength, ExtensionType.StatusRequest, ExtensionType.SupportedGroups, ExtensionType.SignatureAlgorithms, ExtensionType.UseSrtp, ExtensionType.Heartbeat, ExtensionType.ApplicationLayerProtocolNegotiation, ExtensionType.SignedCertificateTimestamp, ExtensionType.ClientCertificateType, ExtensionType.ServerCertificateType, ExtensionType.Padding, ExtensionType.KeyShare, ExtensionType.PreSharedKey, ExtensionType.PskKeyExchangeModes, ExtensionType.Early_data, ExtensionType.Cookie, ExtensionType.SupportedVersions, ExtensionType.CertificateAuthorities, ExtensionType.PostHandshakeAuth, ExtensionType.SignatureAlgorithmsCert}},
        {HandshakeType.ServerHello, new List<ExtensionType>() { ExtensionType.KeyShare, ExtensionType.PreSharedKey, ExtensionType.SupportedVersions, ExtensionType.Cookie, ExtensionType.ApplicationLayerProtocolNegotiation}},
        {HandshakeType.EncryptedExtensions, new List<ExtensionType>() { ExtensionType.ServerName, ExtensionType.MaxFragmentLength, ExtensionType.SupportedGroups, ExtensionType.UseSrtp, ExtensionType.Heartbeat, ExtensionType.ApplicationLayerProtocolNegotiation, ExtensionType.ClientCertificateType, ExtensionType.ServerCertificateType, ExtensionType.Early_data}},
        {HandshakeType.CertificateRequest, new List<ExtensionType>() { ExtensionType.StatusRequest, ExtensionType.SignatureAlgorithms, ExtensionType.SignedCertificateTimestamp, ExtensionType.CertificateAuthorities, ExtensionType.OidFilters, ExtensionType.SignatureAlgorithmsCert}},
        {HandshakeType.Certificate, new List<ExtensionType>() { ExtensionType.StatusRequest, ExtensionType.SignedCertificateTimestamp}},
        {HandshakeType.CertificateVerify, new List<ExtensionType>() },
        {HandshakeType.Finished, new List<ExtensionType>() },
        {HandshakeType.EndOfEarlyData, new List<ExtensionType>() },
        {HandshakeType.NewSessionTicket, new List<ExtensionType>() { ExtensionType.Early_data }},
        {HandshakeType.KeyUpdate, new List<ExtensionType>() },
    };

    #endregion

    /// <summary>Can extension of the specified type be packed with message.</summary>
    /// <param name="id">Message type</param>
    /// <param name="et">Extension type</param>
    /// <returns>wheather it is or is not</returns>
    public bool IsAllowed(HandshakeType id, ExtensionType et)
    {
        // Extension types missing from the ExtensionType enumeration pass for every message type,
        // so unknown extensions are accepted rather than rejected here.
        if (IsExtensionUndefined(et)) return true;
        List<ExtensionType> availableExtensions;
        // A message type with no entry in the rules table allows no extension at all.
        if (!_validationRules.TryGetValue(id, out availableExtensions)) return false;
        return availableExtensions.Contains(et);
    }

    /// <summary>
    /// Gets wheather the extension is defined in ExtensionType enumeration.
    /// </summary>
    /// <param name="extensionType"></param>
    /// <returns></returns>
    private static bool IsExtensionUndefined(ExtensionType extensionType)
    {
        // Enum.IsDefined checks the exact numeric value, so any value not declared as a member
        // counts as undefined.
        return !Enum.IsDefined(typeof(ExtensionType), extensionType);
    }

    /// <summary>Can extension of the specified type be packed with message.</summary>
    /// <param name="key">Message header</param>
    /// <param name="et">Extension type</param>
    /// <returns>wheather it is or is not</returns>
    public bool IsAllowedFor(HandshakeHeader key, ExtensionType et)
    {
        // Only the message type of the header matters; its length is not consulted.
        return IsAllowed(key.MessageType, et);
    }
}

/// <summary>Base of handshake message deserializers</summary>
/// <typeparam name="TMessage"></typeparam>
internal abstract class MessageDeserializer<TMessage> : IMessageDeserializer where TMessage : HandshakeMessage
{
    private const string InvalidExtensionsLengthError = "Deserializer - invalid length of the extensions.";
    protected const string UnexpectedExtensionError = "Deserializer - unexpected extension in message. {0}";

    private readonly ExtensionRules2 _extensionMessagesRules;
    private readonly BigEndianReaderPool _bigEndianReaderPool;

    #region CONSTRUCTOR

    /// <summary>Creates new instance of MessageDeserializer</summary>
    /// <param name="extensionMessagesRules">Extension rules</param>
    /// <param name="bigEndianReaderPool">Pool of BE readers</param>
    protected MessageDeserializer(ExtensionRules2 extensionMessagesRules, BigEndianReaderPool bigEndianReaderPool)
    {
        if (extensionMessagesRules == null) throw new ArgumentNullException(nameof(extensionMessagesRules));
        if (bigEndianReaderPool == null) throw new ArgumentNullException(nameof(bigEndianReaderPool));
        this._extensionMessagesRules = extensionMessagesRules;
        this._bigEndianReaderPool = bigEndianReaderPool;
    }
    #endregion

    /// <summary>Extension rules</summary>
    public ExtensionRules2 Rules
    {
        get { return _extensionMessagesRules; }
    }

    #region METHODS
    #region PUBLIC METHODS

    /// <summary>Parses the message and casts it to the requested type.</summary>
    public ParseResult<TResult> Parse<TResult>(Segment<byte> rawData) where TResult : HandshakeMessage
    {
        ParseResult<HandshakeMessage> result = Parse(rawData);
        return new ParseResult<TResult>(Enumerables.Map<HandshakeMessage, TResult>(result.Message, m => (TResult)m), result.RawBytes);
    }

    /// <summary>
    /// Converts TLS packet data to message object.
    /// </summary>
    /// <param name="rawData">Packet data</param>
    /// <returns></returns>
    public virtual ParseResult<HandshakeMessage> Parse(Segment<byte> rawData)
    {
        using (BigEndianReader reader = _bigEndianReaderPool.Rent(rawData))
        {
            ParseResult<HandshakeMessage> frame = ParseFrame(reader);
            // With no header (fewer than 4 bytes) the result carries no message and keeps all
            // input as remaining bytes.
            return frame.Header.Match<ParseResult<HandshakeMessage>>(header => Deserialize(reader, header), () => WithoutMessage(frame));
        }
    }

    /// <summary>Deserializes the message with the known header.</summary>
    /// <param name="rawData">Packet data</param>
    /// <param name="header">Message header</param>
    /// <returns></returns>
    public virtual ParseResult<HandshakeMessage> Deserialize(Segment<byte> rawData, HandshakeHeader header)
    {
        // The reader overload does not check the header, so this is the only null check on that
        // path.
        if (header == null) throw new ArgumentNullException(nameof(header));

        using (BigEndianReader reader = _bigEndianReaderPool.Rent(rawData))
        {
            return Deserialize(reader, header);
        }
    }

    /// <summary>Deserializes the message with the known header.</summary>
    /// <param name="rawData">Packet data</param>
    /// <param name="header">Message header</param>
    /// <returns></returns>
    public virtual ParseResult<HandshakeMessage> Deserialize(BigEndianReader rawData, HandshakeHeader header)
    {
        if (rawData == null) throw new ArgumentNullException(nameof(rawData));

        return DeserializeBody(rawData, header);
    }

    /// <summary>Deserializes the message and casts it to the requested type.</summary>
    public ParseResult<TResult> Deserialize<TResult>(BigEndianReader rawData, HandshakeHeader header) where TResult : HandshakeMessage
    {
        ParseResult<HandshakeMessage> result = Deserialize(rawData, header);
        return new ParseResult<TResult>(Enumerables.Map<HandshakeMessage, TResult>(result.Message, m => (TResult)m), result.RawBytes);
    }

    /// <summary>Reads the message frame (header and raw data).</summary>
    public virtual ParseResult<HandshakeMessage> ReadFrame(Segment<byte> rawData)
    {
        using (BigEndianReader reader = _bigEndianReaderPool.Rent(rawData))
        {
            return ParseFrame(reader);
        }
    }

    /// <summary>Reads the message frame (header and raw data).</summary>
    public virtual ParseResult<HandshakeMessage> ReadFrame(BigEndianReader rawData)
    {
        return ParseFrame(rawData);
    }

    /// <summary>Creates the message from its body.</summary>
    /// <param name="rawData">Message body</param>
    /// <param name="header">Message header</param>
    /// <returns></returns>
    public virtual HandshakeMessage ReadMessage(BigEndianReader rawData, HandshakeHeader header)
    {
        if (rawData == null) throw new ArgumentNullException(nameof(rawData));
        if (header == null) throw new ArgumentNullException(nameof(header));

        return CreateMessage(rawData, header);
    }

    #endregion

    #region PROTECTED METHODS

    /// <summary>Converts the message body to TMessage object</summary>
    /// <param name="rawData">Message body</param>
    /// <param name="header">Message header</param>
    /// <returns></returns>
    protected abstract TMessage CreateMessage(BigEndianReader rawData, HandshakeHeader header);

    /// <summary>Reads the message header and the remaining data.</summary>
    /// <param name="rawData">Packet data</param>
    /// <returns></returns>
    protected virtual ParseResult<HandshakeMessage> ParseFrame(BigEndianReader rawData)
    {
        // There has to be enough available data for reading 4B of message header.
        if (rawData.Length < 4)
        {
            // Fewer than 4 bytes cannot hold the type byte and the 24-bit length, so nothing is
            // consumed and the data is handed back whole.
            return new ParseResult<HandshakeMessage>(Optional<HandshakeHeader>.None, ListReader.ReadRemaining(rawData));
        }

        // message type and length
        byte type = rawData.ReadUInt8();
        // The 24-bit length gives at most 16,777,215 bytes of body.
        Uint24 length = ListReader.ReadUInt24(rawData);
        HandshakeHeader msgHeader = new HandshakeHeader((HandshakeType)type, length);

        // move position
        rawData.Position -= 4;

        // The header was read only to peek at it: rewinding 4 bytes means the remaining bytes
        // start at the header, which DeserializeBody expects.
        return new ParseResult<HandshakeMessage>((Optional<HandshakeHeader>)msgHeader, ListReader.ReadRemaining(rawData));
    }

    /// <summary>Reads the extensions block of the message.</summary>
    /// <param name="rawData">Message body</param>
    /// <param name="header">Message header</param>
    /// <returns></returns>
    protected virtual Segment<Extension> ReadExtensions(BigEndianReader rawData, HandshakeHeader header)
    {
        // A body that ends before the extensions block yields an empty list instead of an error.
        if (ListReader.IsAtEnd(rawData)) return Segment<Extension>.Empty;

        ushort extensionsLength = rawData.ReadUInt16();
        // The declared block length may not exceed the reader's length; each extension is then
        // checked against the block length as it is read.
        if (extensionsLength > rawData.Length) throw new DecodeException(InvalidExtensionsLengthError);

        int read = 0;
        List<Extension> extensions = new List<Extension>();
        while (read < extensionsLength)
        {
            // extension type and length
            read += 4;
            // Each extension needs 4 bytes for type and length; e.g. a block length of 3 fails
            // here on the first extension.
            if (read > extensionsLength) throw new DecodeException(InvalidExtensionsLengthError);

            ExtensionType extensionType = (ExtensionType)rawData.ReadUInt16();

            // Can we read in this type of extension?
            if (header.MessageType != HandshakeType.ServerHello && !Rules.IsAllowedFor(header, extensionType))
            {
                throw new TlsProtocolException(StringFormatter.Format(UnexpectedExtensionError, new object[] { extensionType }));
            }

            ushort extLen = rawData.ReadUInt16();
            read += extLen;
            // Running total of headers and data; e.g. block length 10 with one extension of length
            // 8 gives 4 + 8 = 12 > 10 and fails.
            if (read > extensionsLength) throw new DecodeException(InvalidExtensionsLengthError);

            // the extension data includes its length
            rawData.Position -= 2;
            // Stepping back 2 bytes makes the segment start at the 16-bit length, so it is 2 +
            // extLen bytes long.
            Segment<byte> extensionData = rawData.ReadSegment(2 + extLen);
            extensions.Add(Extension.Create(extensionType, extensionData, header.MessageType));
        }

        return (Segment<Extension>)extensions.ToArray();
    }

    #endregion

    #region PRIVATE METHODS

    private static ParseResult<HandshakeMessage> WithoutMessage(ParseResult<HandshakeMessage> result)
    {
        return new ParseResult<HandshakeMessage>(Optional<HandshakeMessage>.None, result.RawBytes);
    }

    private ParseResult<HandshakeMessage> DeserializeBody(BigEndianReader rawData, HandshakeHeader header)
    {
        // The reader is expected to sit on the header, left there by the rewind in ParseFrame.
        int offsetStart = rawData.Position;
        int bodyStart = rawData.Position + 4;

        // The message is not complete yet.
        if (rawData.Length - bodyStart < (int)header.Length)
        {
            // A known message type cut short means it would cross a key change, which is fatal; an
            // unknown type is left to wait for more data.
            if (header.IsKnownType)
                throw new ProtocolViolationException("Handshake messages MUST NOT span key changes.", (Optional<Alert>)new Alert(AlertLevel2.Fatal, AlertDescription3.UnexpectedMessage));

            // Nothing is consumed, so the caller can retry once more bytes arrive.
            return new ParseResult<HandshakeMessage>((Optional<HandshakeHeader>)header, ListReader.ReadRemaining(rawData));
        }

        // Skips the 4-byte header and takes exactly the declared body length; bytes after it are
        // left alone.
        Segment<byte> body = ListReader.ReadRemaining(rawData).Slice(4, (int)header.Length);
        HandshakeMessage message;
        using (BigEndianReader bodyReader = _bigEndianReaderPool.Rent(body))
        {
            message = CreateMessage(bodyReader, header);
        }

        int messageLength = (int)header.Length + 4;
        // The message keeps its full wire bytes, header included, sliced from the underlying
        // buffer.
        message.Bytes = rawData.GetBuffer().AsSegment(offsetStart, messageLength);

        // The remaining bytes begin right after this message, e.g. a 36-byte body plus 4 header
        // bytes skips 40.
        return new ParseResult<HandshakeMessage>((Optional<HandshakeMessage>)message, ListReader.ReadRemaining(rawData).Slice(messageLength));
    }

    #endregion
    #endregion
}
