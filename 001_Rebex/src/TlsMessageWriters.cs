/// <summary>
/// Renders parsed TLS 1.3 handshake messages and their extensions as an indented, named-field text
/// dump through a CodeWriter. Each message writer opens a block named after the message, writes one
/// line per field, hands its extension list to WriteExtension through WriteBlock, and then closes
/// the block. It returns the same writer so calls can be chained. WriteExtension dispatches on the
/// extension type to a typed writer; a type with no typed writer, or a typed writer that throws,
/// ends in a raw block showing the extension's data bytes. All output goes to the one writer passed
/// in, so correct nesting depends on each block open being matched by its close, in order.
/// </summary>
internal static class TlsMessageWriters
{
	public static CodeWriter WriteClientHello(this ClientHelloMessage x, CodeWriter s)
	{
		// The block opened here is matched by the EndBlock on the last line, and returning
		// EndBlock's result lets the caller chain further writes on the same writer.
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteNamedLine("legacy_version", TlsHelpers.GetProtocolVersionName(x.LegacyVersion));
		s.WriteBytesLine("random", x.Random, CodeWriter.ByteFormat.Summary);
		s.WriteBytesLine("legacy_session_id", x.SessionId, CodeWriter.ByteFormat.Hex);
		// Cipher suites are held as raw ushort values and cast to CipherSuite only to get a
		// display name; compression bytes are cast to CompressionMethod3 the same way on the next
		// line.
		s.WriteSequenceWith<ushort>("cipher_suites", x.CipherSuites, (ch) => TlsHelpers.GetCipherSuiteName((CipherSuite)ch));
		s.WriteSequenceWith<byte>("legacy_compression_methods", x.CompressionMethods, (ch) => TlsHelpers.GetCompressionMethodName((CompressionMethod3)ch));
		// The lambda writes into the writer s captured from this method, so WriteExtension's
		// output lands inside the extensions block that WriteBlock opens; the writer it returns is
		// not used.
		s.WriteBlock<Extension>("extensions", x.Extensions, (ch) => TlsMessageWriters.WriteExtension(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteServerHello(this ServerHelloMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteNamedLine("legacy_version", TlsHelpers.GetProtocolVersionName(x.ProtocolVersion));
		s.WriteBytesLine("random", x.Random, CodeWriter.ByteFormat.Summary);
		s.WriteBytesLine("legacy_session_id_echo", x.SessionId, CodeWriter.ByteFormat.Hex);
		// ServerHello carries a single suite and a single compression method, so each is one named
		// line rather than a sequence as in WriteClientHello.
		s.WriteNamedLine("cipher_suite", TlsHelpers.GetCipherSuiteName((CipherSuite)x.CipherSuite));
		s.WriteNamedLine("legacy_compression_method", TlsHelpers.GetCompressionMethodName((CompressionMethod3)x.CompressionMethod));
		s.WriteBlock<Extension>("extensions", x.Extensions, (ch) => TlsMessageWriters.WriteExtension(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteCertificateMessage(this CertificateMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteBytesLine("certificate_request_context", x.RequestContext, CodeWriter.ByteFormat.Summary);
		s.WriteBlock<CertificateEntry>("certificate_list", x.CertificateEntries, (ch) => TlsMessageWriters.WriteCertificateEntry(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteCertificateEntry(this CertificateEntry x, CodeWriter s)
	{
		// A certificate entry is not a message itself, so the block name is a fixed literal rather
		// than coming from GetMessageName.
		s.OpenNamedBlock("CertificateEntry");
		s.WriteNamedLine("certificate_type", TlsHelpers.GetCertificateTypeName(x.CertificateType));
		s.WriteBytesLine("ASN1_subjectPublicKeyInfo", x.SubjectPublicKeyInfo, CodeWriter.ByteFormat.Summary);
		s.WriteBytesLine("cert_data", x.CertificateData, CodeWriter.ByteFormat.Hex);
		s.WriteBlock<Extension>("extensions", x.Extensions, (ch) => TlsMessageWriters.WriteExtension(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteEncryptedExtensions(this EncryptedExtensionsMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteBlock<Extension>("extensions", x.Extensions, (ch) => TlsMessageWriters.WriteExtension(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteCertificateRequest(this CertificateRequestMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteBytesLine("certificate_request_context", x.RequestContext, CodeWriter.ByteFormat.Summary);
		s.WriteBlock<Extension>("extensions", x.Extensions, (ch) => TlsMessageWriters.WriteExtension(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteCertificateVerify(this CertificateVerifyMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteNamedLine("algorithm", TlsHelpers.GetSignatureSchemeName(x.SignatureScheme));
		s.WriteBytesLine("signature", x.Signature, CodeWriter.ByteFormat.Summary);
		return s.EndBlock();
	}

	public static CodeWriter WriteFinished(this FinishedMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteBytesLine("verify_data", x.VerifyData, CodeWriter.ByteFormat.Summary);
		return s.EndBlock();
	}

	public static CodeWriter WriteKeyUpdate(this KeyUpdateMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		s.WriteNamedLine("request_update", TlsHelpers.GetKeyUpdateRequestName(x.KeyUpdate));
		return s.EndBlock();
	}

	public static CodeWriter WriteNewSessionTicket(this NewSessionTicketMessage x, CodeWriter s)
	{
		s.OpenNamedBlock(x.GetMessageName());
		// The lifetime and age-add values are written as they are, with no name lookup or unit
		// conversion.
		s.WriteNamedLine("ticket_lifetime", x.TicketLifetime);
		s.WriteNamedLine("ticket_age_add", x.TicketAgeAdd);
		s.WriteBytesLine("ticket_nonce", x.TicketNonce, CodeWriter.ByteFormat.Hex);
		s.WriteBytesLine("ticket", x.Ticket, CodeWriter.ByteFormat.Summary);
		s.WriteBlock<Extension>("extensions", x.Extensions, (ch) => TlsMessageWriters.WriteExtension(ch, s));
		return s.EndBlock();
	}

	public static CodeWriter WriteExtension(this Extension current, CodeWriter s)
	{
		try
		{
			// Each case returns the typed writer's result directly and skips the raw block below.
			// Only the break cases, unmatched types and caught exceptions reach it.
			switch (current.Type)
			{
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups:
					return current.As<NamedGroupsExtension>().WriteSupportedGroupsExtension(s);
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms:
					return current.As<SignatureSchemeListExtension>().WriteSignatureAlgorithmsExtension(s);
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey:
					return current.As<PreSharedKeyExtension>().WritePreSharedKeyExtension(s);
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes:
					return current.As<PskKeyExchangeModesExtension>().WritePskKeyExchangeModes(s);

				// Three KeyShare layouts share one type code, so the runtime wrapper type chooses
				// the writer. A KeyShare extension matching none of the three guards falls through
				// to the raw block.
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare when ((current is TypedExtension<KeyShareClientHelloExtension>)):
					return current.As<KeyShareClientHelloExtension>().WriteClientKeyShares(s);
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare when ((current is TypedExtension<KeyShareServerHelloExtension>)):
					return current.As<KeyShareServerHelloExtension>().WriteServerKeyShare(s);
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare when ((current is TypedExtension<KeyShareHelloRetryRequestExtension>)):
					return current.As<KeyShareHelloRetryRequestExtension>().WriteHelloRetryKeyShare(s);

				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions:
					return current.As<SupportedVersionsExtension>().WriteSupportedVersionsExtension(s);
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation:
					return current.As<AppLayerProtocolNegotiationExtension>().WriteAlpnExtension(s);
				// EarlyData and Cookie have no typed writer here and go to the raw data dump after
				// the switch.
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData:
				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie:
					break;

				case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName:
					return current.As<ServerNameExtension>().WriteServerNameExtension(s);
			}
		}
		catch (System.Exception e)
		{
			// After an exception, the exception text, a newline and a failure label are written.
			// Control then continues to the raw block, so the extension's bytes still appear after
			// the error.
			s.WriteValue(e.ToString());
			s.WriteLine();
			s.WriteIndentedValue("Failed to parse extension: ");
		}

		// This fallback pairs OpenBlock with CloseBlock, whereas the typed writers pair
		// OpenNamedBlock with EndBlock.
		s.OpenBlock(TlsHelpers.GetExtensionName(current.Type));
		s.WriteBytesFormatted("data", current.Data, CodeWriter.ByteFormat.Summary, false);
		return s.CloseBlock();
	}

	public static CodeWriter WriteClientKeyShares(this KeyShareClientHelloExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare));
		// Writes one client_share sub-block per offered share. For example, two shares give two
		// sub-blocks, and an empty list gives a KeyShare block with no entries.
		foreach (var e in x.KeyShares)
		{
			// A nested block opened inside a writer is preceded by WriteIndent, and its EndBlock
			// must run before the outer EndBlock so the nesting closes in order.
			s.WriteIndent();
			s.OpenNamedBlock("client_share");
			s.WriteNamedLine("group", TlsHelpers.GetNamedGroupName(e.Group));
			s.WriteBytesLine("key_exchange", e.KeyExchange, CodeWriter.ByteFormat.Summary);
			s.EndBlock();
		}
		return s.EndBlock();
	}

	public static CodeWriter WriteServerKeyShare(this KeyShareServerHelloExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare));

		s.WriteIndent();
		s.OpenNamedBlock("server_share");
		s.WriteNamedLine("group", TlsHelpers.GetNamedGroupName(x.ServerShare.Group));
		s.WriteBytesLine("key_exchange", x.ServerShare.KeyExchange, CodeWriter.ByteFormat.Summary);
		s.EndBlock();

		return s.EndBlock();
	}

	public static CodeWriter WriteHelloRetryKeyShare(this KeyShareHelloRetryRequestExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare));

		// The hello-retry form carries only the requested group, so no key_exchange line is
		// written.
		s.WriteNamedLine("group", TlsHelpers.GetNamedGroupName(x.Group));

		return s.EndBlock();
	}

	public static CodeWriter WritePreSharedKeyExtension(this PreSharedKeyExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey));
		// IsRetry and HasOfferedPsks are checked independently, so the block may hold both parts,
		// one of them, or neither.
		if (x.IsRetry)
		{
			s.WriteNamedLine("selected_identity", x.SelectedIdentity);
		}
		if (x.HasOfferedPsks)
		{
			s.WriteIndent();
			s.OpenNamedBlock("OfferedPsks");
			// Only counts are shown, not the identities or binders themselves. For example, two
			// identities and two binders print PskIdentity[2] and PskBinderEntry[2].
			s.WriteNamedLine("identities", $"PskIdentity[{x.Psks.Identities.Count}]");
			s.WriteNamedLine("binders", $"PskBinderEntry[{x.Psks.Binders.Count}]");
			s.EndBlock();
		}
		return s.EndBlock();
	}

	public static CodeWriter WritePskKeyExchangeModes(this PskKeyExchangeModesExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes));
		// Unlike the named-group and signature-scheme lists, these items are passed to
		// WriteSequence without a name formatter.
		s.WriteSequence<PskKeyExchangeMode>("ke_modes", x.Modes);
		return s.EndBlock();
	}

	public static CodeWriter WriteServerNameExtension(this ServerNameExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName));
		// Server names also go through WriteSequence with no formatter, so how each ServerName2
		// item appears is left to the writer.
		s.WriteSequence<ServerName2>("host_names", x.Names);
		return s.EndBlock();
	}

	public static CodeWriter WriteSupportedGroupsExtension(this NamedGroupsExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups));
		s.WriteSequenceWith<NamedGroup>("named_groups", x.Groups, (ch) => TlsHelpers.GetNamedGroupName(ch));
		return s.EndBlock();
	}

	public static CodeWriter WriteSignatureAlgorithmsExtension(this SignatureSchemeListExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms));
		s.WriteSequenceWith<SignatureScheme>("signature_algorithms", x.SignatureSchemes, (ch) => TlsHelpers.GetSignatureSchemeName(ch));
		return s.EndBlock();
	}

	public static CodeWriter WriteSupportedVersionsExtension(this SupportedVersionsExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions));
		// When HasVersionList is false, the versions line is still written, with a null value, so
		// the field always appears in the output.
		if (x.HasVersionList)
		{
			s.WriteSequenceWith<ProtocolVersion>("versions", x.Versions, (ch) => TlsHelpers.GetProtocolVersionName(ch));
		}
		else
		{
			s.WriteNamedLine("versions", null);
		}
		if (x.IsSingle)
		{
			s.WriteNamedLine("selected_version", TlsHelpers.GetProtocolVersionName(x.SingleVersion));
		}
		else
		{
			// As with versions, selected_version is written with a null value when IsSingle is
			// false. Every combination of the two flags therefore prints exactly two lines.
			s.WriteNamedLine("selected_version", null);
		}
		return s.EndBlock();
	}

	public static CodeWriter WriteAlpnExtension(this AppLayerProtocolNegotiationExtension x, CodeWriter s)
	{
		s.OpenNamedBlock(TlsHelpers.GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation));
		// An absent ALPN field is left out entirely, unlike in the supported-versions writer,
		// where a null line takes its place.
		if (x.HasProtocolList)
		{
			s.WriteSequence<string>("ProtocolNames", x.ProtocolNames);
		}
		// HasProtocolList and HasSelectedProtocol are independent, so a block may hold both lines,
		// one, or none.
		if (x.HasSelectedProtocol)
		{
			s.WriteNamedLine("SelectedProtocol", x.SelectedProtocol);
		}
		return s.EndBlock();
	}
}
