using System.Collections.Generic;

/// <summary>
///     Reads a certificate message.
/// </summary>
internal class CertificateReader
    : MessageDeserializer<CertificateMessage> {
    /// <summary>
    ///     Deserializer - invalid length of the certificate entry.
    /// </summary>
    private const string Message = @"Deserializer - invalid length of the certificate entry.";

    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="CertificateReader" />
    ///     class.
    /// </summary>
    /// <param name="rules">
    ///     The extension rules.
    /// </param>
    /// <param name="readerPool">
    ///     The reader pool.
    /// </param>
    public CertificateReader(ExtensionRules2 rules, BigEndianReaderPool readerPool)
        : base(rules, readerPool) {
    }

    /// <summary>
    ///     Performs the deserialization.
    /// </summary>
    /// <param name="reader">
    ///     The reader to deserialize from.
    /// </param>
    /// <param name="header">
    ///     The handshake header.
    /// </param>
    /// <returns>
    ///     A new handshake message.
    /// </returns>
    protected override CertificateMessage CreateMessage(BigEndianReader reader, HandshakeHeader header) {
        // Read transport data

        byte length = reader.ReadByte();
        // The request context carries a one-byte length prefix, so it is at most 255 bytes long.
        var requestContext = reader.ReadBytes(length);
        // The total length counts every entry, including each entry's 3-byte data length and
        // 2-byte extensions length.
        var totalBytes = (int)ListReader.ReadUInt24(reader);
        int totalLength = 0;
        var entries = new List<CertificateEntry>();

        // As long as we have more data, we are reading
        // another certificate entry delimited by the parent.

        while (totalLength < totalBytes) {
            // Each entry starts with its 24-bit certificate data length

            totalLength += 3;

            // Bounds checking

            if (totalLength > totalBytes) throw new DecodeException(Message);

            // Three bytes were added to the running total before this read, so a truncated list is
            // caught before the length is consumed.
            var dataLength = ListReader.ReadUInt24(reader);

            // Keep track of the accumulated length

            totalLength += (int)dataLength;

            // Bounds checking

            if (totalLength > totalBytes) throw new DecodeException(Message);

            // Every entry is recorded as X.509 no matter what it contains, and no raw public key
            // form is read.
            var derData = reader.ReadBytes((int)dataLength);

            // The extensions are delimited by a 16-bit length

            totalLength += 2;
            // The extensions length is read to check bounds, and the reader is stepped back
            // afterwards so that ReadExtensions sees the same prefix.
            ushort extensionsLength = reader.ReadUInt16();
            totalLength += extensionsLength;

            // Bounds checking

            if (totalLength > totalBytes) throw new DecodeException(Message);

            // Step back so that the extensions are read with their length

            reader.Position -= 2;
            // ReadExtensions reads its own 16-bit length prefix, which is why the position was
            // moved back by 2 just before this call.
            var extensions = ReadExtensions(reader, header);

            // A list whose total length is zero produces a message with no entries, and no
            // exception is thrown.
            entries.Add(new CertificateEntry(CertificateType.X509, Segment<byte>.Empty, derData, extensions));
        }

        // Done

        return new CertificateMessage(
            header,
            requestContext,
            (Segment<CertificateEntry>)entries.ToArray());
    }
}

/// <summary>
///     Reads a certificate request message.
/// </summary>
internal class PskIdentityReader
    : MessageDeserializer<CertificateRequestMessage> {
    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="PskIdentityReader" />
    ///     class.
    /// </summary>
    /// <param name="rules">
    ///     The extension rules.
    /// </param>
    /// <param name="readerPool">
    ///     The reader pool.
    /// </param>
    public PskIdentityReader(ExtensionRules2 rules, BigEndianReaderPool readerPool)
        : base(rules, readerPool) {
    }

    /// <summary>
    ///     Performs the deserialization.
    /// </summary>
    /// <param name="reader">
    ///     The reader to deserialize from.
    /// </param>
    /// <param name="header">
    ///     The handshake header.
    /// </param>
    /// <returns>
    ///     A new handshake message.
    /// </returns>
    protected override CertificateRequestMessage CreateMessage(BigEndianReader reader, HandshakeHeader header) {
        byte length = reader.ReadByte();
        // The layout is a one-byte context length followed by the context and then the extensions
        // block.
        var requestContext = reader.ReadBytes(length);
        var certificateExtensions = ReadExtensions(reader, header);

        // Done

        return new CertificateRequestMessage(
            header,
            requestContext,
            certificateExtensions);
    }
}

/// <summary>
///     Reads a certificate verify message.
/// </summary>
internal class KeyShareEntryReader
    : MessageDeserializer<CertificateVerifyMessage> {
    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="KeyShareEntryReader" />
    ///     class.
    /// </summary>
    /// <param name="rules">
    ///     The extension rules.
    /// </param>
    /// <param name="readerPool">
    ///     The reader pool.
    /// </param>
    public KeyShareEntryReader(ExtensionRules2 rules, BigEndianReaderPool readerPool)
        : base(rules, readerPool) {
    }

    /// <summary>
    ///     Performs the deserialization.
    /// </summary>
    /// <param name="reader">
    ///     The reader to deserialize from.
    /// </param>
    /// <param name="header">
    ///     The handshake header.
    /// </param>
    /// <returns>
    ///     A new handshake message.
    /// </returns>
    protected override CertificateVerifyMessage CreateMessage(BigEndianReader reader, HandshakeHeader header) {
        // The 16-bit value is cast to the enum without checking it, so an undefined scheme passes
        // through unchanged.
        var signatureAlgorithm = (SignatureScheme)reader.ReadUInt16();
        ushort length = reader.ReadUInt16();
        // The signature is preceded by a 16-bit length, so it can be at most 65535 bytes long.
        var signature = reader.ReadBytes(length);

        // Done
        return new CertificateVerifyMessage(
            header,
            signatureAlgorithm,
            signature);
    }
}

/// <summary>
///     Reads a hello message.
/// </summary>
internal class ServerHelloReader
    : MessageDeserializer<ClientHelloMessage> {
    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="ServerHelloReader" />
    ///     class.
    /// </summary>
    /// <param name="rules">
    ///     The extension rules.
    /// </param>
    /// <param name="readerPool">
    ///     The reader pool.
    /// </param>
    public ServerHelloReader(ExtensionRules2 rules, BigEndianReaderPool readerPool)
        : base(rules, readerPool) {
    }

    /// <summary>
    ///     Performs the deserialization.
    /// </summary>
    /// <param name="reader">
    ///     The reader to deserialize from.
    /// </param>
    /// <param name="header">
    ///     The handshake header.
    /// </param>
    /// <returns>
    ///     A new handshake message.
    /// </returns>
    protected override ClientHelloMessage CreateMessage(BigEndianReader reader, HandshakeHeader header) {
        var protocolVersion = (ProtocolVersion)reader.ReadUInt16();
        // The random field is always exactly 32 bytes, so it is read with a fixed count and no
        // length prefix.
        var random = reader.ReadByteArray(32);
        byte sessionIdLength = reader.ReadByte();
        var legacySessionId = reader.ReadBytes(sessionIdLength);
        // Each cipher suite takes two bytes, so the byte length is halved; for example, a length
        // of 6 gives 3 suites. An odd trailing byte is dropped by the integer division.
        int cipherSuiteCount = reader.ReadUInt16() / 2;
        var cipherSuites = ListReader.ReadArray<ushort>(reader, ReadCipherSuite, cipherSuiteCount);
        // The compression methods are kept as raw bytes with a one-byte length prefix.
        byte compressionLength = reader.ReadByte();
        var compressionMethods = reader.ReadBytes(compressionLength);
        var extensions = ReadExtensions(reader, header);

        // Done

        return new ClientHelloMessage(
            header,
            protocolVersion,
            (Segment<byte>)random,
            legacySessionId,
            (Segment<ushort>)cipherSuites,
            compressionMethods,
            extensions);
    }

    /// <summary>
    ///     Reads a cipher suite value.
    /// </summary>
    /// <param name="reader">
    ///     The reader.
    /// </param>
    /// <returns>
    ///     The cipher suite value.
    /// </returns>
    private static ushort ReadCipherSuite(BigEndianReader reader) => reader.ReadUInt16();
}
