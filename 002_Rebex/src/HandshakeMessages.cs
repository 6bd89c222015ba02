/*
 * Renders parsed TLS 1.3 handshake messages and their extensions as nested, named blocks of
 * fields, all written into one shared CodeWriter. Each message writer opens a block titled with
 * the message's name and appends its scalar fields, using TlsValueHelpers to turn numeric codes
 * into readable names. It then appends its byte fields and passes each extension to
 * WriteExtension. WriteExtension picks a type-specific writer from the extension type, and if none
 * applies or one fails, it falls back to dumping the raw bytes. Every writer is an extension
 * method that returns the result of its final CloseBlock or CloseTag, so each open must be matched
 * by a close before returning. Nested items such as certificate entries write into the same
 * writer, so the output order is the call order.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Helper class that writes TLS handshake messages.
/// </summary>
internal static class HandshakeMessages
{
    /// <summary>
    /// Writes a ClientHello handshake.
    /// </summary>
    public static CodeWriter WriteClientHello(this ClientHelloMessage2 message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        writer.AppendPropertyLine("legacy_version", TlsValueHelpers.GetProtocolVersionName(message.LegacyVersion));
        writer.AppendBytesField("random", message.Random, CodeWriter.BinaryEncoding.ByteArray);
        writer.AppendBytesField("legacy_session_id", message.SessionId, CodeWriter.BinaryEncoding.ByteArray);
        // Cipher suites and compression methods are held as raw values, so each element is cast to
        // Tls13CipherSuite or CompressionKind before the name lookup, and the helper receives the
        // enum type it expects.
        writer.WriteSequence("cipher_suites", message.CipherSuites, suite => TlsValueHelpers.GetCipherSuiteName((Tls13CipherSuite)suite));
        writer.WriteSequence("legacy_compression_methods", message.CompressionMethods, method => TlsValueHelpers.GetCompressionMethodName((CompressionKind)method));

        // Extensions
        writer.WriteItems("extensions", message.Extensions, ex => WriteExtension(ex, writer));
        // Closes the block opened at the top of the method and returns the writer from CloseBlock,
        // so callers can keep chaining on the same writer.
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a ServerHello handshake.
    /// </summary>
    public static CodeWriter WriteServerHello(this ServerHelloMessage message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        writer.AppendPropertyLine("legacy_version", TlsValueHelpers.GetProtocolVersionName(message.LegacyVersion));
        writer.AppendBytesField("random", message.Random, CodeWriter.BinaryEncoding.ByteArray);
        writer.AppendBytesField("legacy_session_id_echo", message.LegacySessionIdEcho, CodeWriter.BinaryEncoding.ByteArray);
        // ServerHello carries one chosen cipher suite and one compression method, so these are
        // single property lines rather than the sequences written for ClientHello.
        writer.AppendPropertyLine("cipher_suite", TlsValueHelpers.GetCipherSuiteName((Tls13CipherSuite)message.CipherSuite));
        writer.AppendPropertyLine("legacy_compression_method", TlsValueHelpers.GetCompressionMethodName((CompressionKind)message.LegacyCompressionMethod));

        // Extensions
        writer.WriteItems("extensions", message.Extensions, ex => WriteExtension(ex, writer));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a Certificate handshake.
    /// </summary>
    public static CodeWriter WriteCertificate(this CertificateMessage message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        writer.AppendBytesField("certificate_request_context", message.CertificateRequestContext, CodeWriter.BinaryEncoding.ByteArray);

        // Certificates
        writer.WriteItems("certificate_list", message.CertificateList, entry => WriteCertificateEntry(entry, writer));
        // Each entry in certificate_list goes through WriteCertificateEntry, which opens its own
        // CertificateEntry block inside this message's block, so this outer block must stay open
        // until the whole list has been written.
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a CertificateRequest handshake.
    /// </summary>
    public static CodeWriter WriteCertificateRequest(this CertificateRequestMessage2 message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        writer.AppendBytesField("certificate_request_context", message.CertificateRequestContext, CodeWriter.BinaryEncoding.ByteArray);

        // Extensions
        writer.WriteItems("extensions", message.Extensions, ex => WriteExtension(ex, writer));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a CertificateEntry.
    /// </summary>
    public static CodeWriter WriteCertificateEntry(this CertificateEntry entry, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock("CertificateEntry");
        // All three fields are written for every entry, whichever of them actually holds data, so
        // the output always has the same shape.
        writer.AppendPropertyLine("certificate_type", TlsValueHelpers.GetCertificateTypeName(entry.CertificateType));
        writer.AppendBytesField("ASN1_subjectPublicKeyInfo", entry.SubjectPublicKeyInfo, CodeWriter.BinaryEncoding.ByteArray);
        writer.AppendBytesField("cert_data", entry.CertData, CodeWriter.BinaryEncoding.ByteArray);

        // Extensions
        writer.WriteItems("extensions", entry.Extensions, ex => WriteExtension(ex, writer));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes an EncryptedExtensions handshake.
    /// </summary>
    public static CodeWriter WriteEncryptedExtensions(this EncryptedExtensionsMessage message, CodeWriter writer)
    {
        // EncryptedExtensions has no fields of its own, so its block holds only the extensions
        // list.
        writer.OpenBlock(message.GetName());

        // Extensions
        writer.WriteItems("extensions", message.Extensions, ex => WriteExtension(ex, writer));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a CertificateVerify handshake.
    /// </summary>
    public static CodeWriter WriteCertificateVerify(this CertificateVerifyMessage message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        // The block holds only the algorithm name and the signature bytes and has no extensions
        // list, unlike most of the other messages here.
        writer.AppendPropertyLine("algorithm", TlsValueHelpers.GetSignatureSchemeName(message.SignatureAlgorithm));
        writer.AppendBytesField("signature", message.Signature, CodeWriter.BinaryEncoding.ByteArray);
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a Finished handshake.
    /// </summary>
    public static CodeWriter WriteFinished(this FinishedMessage message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        writer.AppendBytesField("verify_data", message.VerifyData, CodeWriter.BinaryEncoding.ByteArray);
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a KeyUpdate handshake.
    /// </summary>
    public static CodeWriter WriteKeyUpdate(this KeyUpdateMessage message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        writer.AppendPropertyLine("request_update", TlsValueHelpers.GetKeyUpdateRequestName(message.Request));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a NewSessionTicket handshake.
    /// </summary>
    public static CodeWriter WriteNewSessionTicket(this ClientHelloMessage3 message, CodeWriter writer)
    {
        // Fields
        writer.OpenBlock(message.GetName());
        // The lifetime and age-add values are written as they are, with no name lookup, because
        // they are plain numbers rather than enum codes.
        writer.AppendPropertyLine("ticket_lifetime", message.TicketLifetime);
        writer.AppendPropertyLine("ticket_age_add", message.TicketAgeAdd);
        writer.AppendBytesField("ticket_nonce", message.TicketNonce, CodeWriter.BinaryEncoding.ByteArray);
        writer.AppendBytesField("ticket", message.Ticket, CodeWriter.BinaryEncoding.ByteArray);

        // Extensions
        writer.WriteItems("extensions", message.Extensions, ex => WriteExtension(ex, writer));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes an extension.
    /// </summary>
    public static CodeWriter WriteExtension(this Extension extension, CodeWriter writer)
    {
        // The try wraps both the dispatch and the type-specific writers, so an exception from
        // As<T> or from any writer is caught here. It does not reach the calling message writer,
        // and output continues with the raw fallback.
        try
        {
            // Extension types with no case below match nothing and go straight to the raw-bytes
            // fallback after the try block.
            switch (extension.Type)
            {
                case ExtensionType.KeyShare:
                    {
                        // Three KeyShare shapes share one extension type code, so the runtime type
                        // of the wrapper decides which writer runs. If none of the three matches,
                        // the break leads to the raw fallback.
                        if (extension is TypedExtension<KeyShareClientExtension>)
                            return WriteKeyShareClientHello(extension.As<KeyShareClientExtension>(), writer);
                        if (extension is TypedExtension<KeyShareServerExtension>)
                            return WriteKeyShareServerHello(extension.As<KeyShareServerExtension>(), writer);
                        if (extension is TypedExtension<KeyShareRetryExtension>)
                            return WriteKeyShareHelloRetryRequest(extension.As<KeyShareRetryExtension>(), writer);
                        break;
                    }
                // Each remaining case converts the extension with As<T> to the type its writer
                // expects and returns that writer's result directly, skipping the fallback.
                case ExtensionType.PreSharedKey: return WritePreSharedKey(extension.As<PreSharedKeyExtension>(), writer);
                case ExtensionType.PskKeyExchangeModes: return WritePskKeyExchangeModes(extension.As<KeyExchangeModesExtension>(), writer);
                case ExtensionType.SupportedGroups: return WriteSupportedGroups(extension.As<NamedGroupExtension>(), writer);
                case ExtensionType.SupportedVersions: return WriteSupportedVersions(extension.As<SupportedVersionsExtension>(), writer);
                case ExtensionType.ServerName: return WriteServerName(extension.As<ServerNameExtension2>(), writer);
                case ExtensionType.SignatureAlgorithms: return WriteSignatureAlgorithms(extension.As<SignatureSchemeListExtension>(), writer);
                case ExtensionType.ApplicationLayerProtocolNegotiation: return WriteApplicationLayerProtocolNegotiation(extension.As<AlpnExtension>(), writer);
            }
        }
        catch (Exception ex)
        {
            // On failure, the exception text is written first, then a new line and the failure
            // label. Control then drops through to the generic dump, so the extension's raw bytes
            // still appear in the output.
            writer.AppendValue(ex.ToString());
            writer.NewLine();
            writer.AppendIndentedValue("Failed to parse extension: ");
        }

        // The fallback is reached for unlisted types, for unmatched KeyShare shapes and after an
        // exception. It writes a tag named after the extension type that holds the undecoded
        // ExtensionData bytes.
        writer.OpenTag(TlsValueHelpers.GetExtensionTypeName(extension.Type));
        writer.WriteBytesProperty("data", extension.ExtensionData, CodeWriter.BinaryEncoding.ByteArray, false);
        return writer.CloseTag();
    }

    /// <summary>
    /// Writes a KeyShare extension.
    /// </summary>
    public static CodeWriter WriteKeyShareClientHello(this KeyShareClientExtension extension, CodeWriter writer)
    {
        // The outer KeyShare block wraps one block per offered share. If Entries is empty, the
        // block is opened and closed with nothing inside.
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.KeyShare));

        // Client share
        foreach (var entry in extension.Entries)
        {
            // Indent is called before each nested client_share block is opened, and each such
            // block is closed inside the loop. This keeps the open and close calls balanced no
            // matter how many entries there are.
            writer.Indent();
            writer.OpenBlock("client_share");
            writer.AppendPropertyLine("group", TlsValueHelpers.GetNamedGroupName(entry.Group));
            writer.AppendBytesField("key_exchange", entry.KeyExchange, CodeWriter.BinaryEncoding.ByteArray);
            writer.CloseBlock();
        }

        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a KeyShare extension.
    /// </summary>
    public static CodeWriter WriteKeyShareServerHello(this KeyShareServerExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.KeyShare));
        writer.Indent();
        // The server sends exactly one share, so there is no loop, but the nesting follows the
        // same pattern as the client variant: Indent, an inner block, then both blocks closed.
        writer.OpenBlock("server_share");
        writer.AppendPropertyLine("group", TlsValueHelpers.GetNamedGroupName(extension.ServerShare.Group));
        writer.AppendBytesField("key_exchange", extension.ServerShare.KeyExchange, CodeWriter.BinaryEncoding.ByteArray);
        writer.CloseBlock();
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a KeyShare extension.
    /// </summary>
    public static CodeWriter WriteKeyShareHelloRetryRequest(this KeyShareRetryExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.KeyShare));
        // The HelloRetryRequest form carries only the requested group, so no key_exchange bytes
        // are written.
        writer.AppendPropertyLine("group", TlsValueHelpers.GetNamedGroupName(extension.Group));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a PreSharedKey extension.
    /// </summary>
    public static CodeWriter WritePreSharedKey(this PreSharedKeyExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.PreSharedKey));
        // The two flags are checked independently. selected_identity is printed under
        // IsSelectedIndex and the offered list under IsSelected, so both, one or neither may
        // appear in the block.
        if (extension.IsSelectedIndex)
        {
            writer.AppendPropertyLine("selected_identity", extension.SelectedIdentity);
        }

        if (extension.IsSelected)
        {
            writer.Indent();
            writer.OpenBlock("OfferedPsks");
            // Only the number of identities and binders is shown, not their contents. For example,
            // two identities and two binders print PskIdentity[2] and PskBinderEntry[2], with the
            // count in place of {0}.
            writer.AppendPropertyLine("identities", StringFormatter.Format("PskIdentity[{0}]", new object[] { extension.OfferedPskList.Identities.Count }));
            writer.AppendPropertyLine("binders", StringFormatter.Format("PskBinderEntry[{0}]", new object[] { extension.OfferedPskList.Binders.Count }));
            writer.CloseBlock();
        }

        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a PskKeyExchangeModes extension.
    /// </summary>
    public static CodeWriter WritePskKeyExchangeModes(this KeyExchangeModesExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.PskKeyExchangeModes));
        // The key exchange modes are written as a plain sequence, without the name lookup used for
        // groups and signature schemes.
        writer.AppendSequenceProperty("ke_modes", extension.KeyExchangeModes);
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a ServerName extension.
    /// </summary>
    public static CodeWriter WriteServerName(this ServerNameExtension2 extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.ServerName));
        // The host names are taken straight from Entries, with no per-item conversion.
        writer.AppendSequenceProperty("host_names", extension.Entries);
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a SupportedGroups extension.
    /// </summary>
    public static CodeWriter WriteSupportedGroups(this NamedGroupExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.SupportedGroups));
        // Each group code is mapped to its readable name before it is written into the
        // named_groups sequence.
        writer.WriteSequence("named_groups", extension.Groups, group => TlsValueHelpers.GetNamedGroupName(group));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a SignatureAlgorithms extension.
    /// </summary>
    public static CodeWriter WriteSignatureAlgorithms(this SignatureSchemeListExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.SignatureAlgorithms));
        writer.WriteSequence("signature_algorithms", extension.SignatureSchemes, scheme => TlsValueHelpers.GetSignatureSchemeName(scheme));
        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes a SupportedVersions extension.
    /// </summary>
    public static CodeWriter WriteSupportedVersions(this SupportedVersionsExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.SupportedVersions));
        // The versions list is printed only under HasVersionList, and selected_version only under
        // IsSingle. When a flag is false the field is still emitted with a null value, so both
        // keys are always present.
        if (extension.HasVersionList)
        {
            // Each version in the list goes through the same protocol version name lookup as
            // legacy_version in the hello messages.
            writer.WriteSequence("versions", extension.Versions, version => TlsValueHelpers.GetProtocolVersionName(version));
        }
        else
        {
            writer.AppendPropertyLine("versions", null);
        }

        if (extension.IsSingle)
        {
            writer.AppendPropertyLine("selected_version", TlsValueHelpers.GetProtocolVersionName(extension.Selected));
        }
        else
        {
            writer.AppendPropertyLine("selected_version", null);
        }

        return writer.CloseBlock();
    }

    /// <summary>
    /// Writes an ApplicationLayerProtocolNegotiation extension.
    /// </summary>
    public static CodeWriter WriteApplicationLayerProtocolNegotiation(this AlpnExtension extension, CodeWriter writer)
    {
        writer.OpenBlock(TlsValueHelpers.GetExtensionTypeName(ExtensionType.ApplicationLayerProtocolNegotiation));
        // The keys come from nameof, so they appear as ProtocolNames and SelectedProtocol rather
        // than in snake_case. A field whose flag is false is left out entirely, unlike
        // SupportedVersions, so an extension with neither flag set produces an empty block.
        if (extension.IsProtocolList)
        {
            writer.AppendSequenceProperty(nameof(AlpnExtension.ProtocolNames), extension.ProtocolNames);
        }

        if (extension.HasSelectedProtocol)
        {
            writer.AppendPropertyLine(nameof(AlpnExtension.SelectedProtocol), extension.SelectedProtocol);
        }

        return writer.CloseBlock();
    }
}
