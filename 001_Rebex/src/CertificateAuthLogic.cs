/*
 * Drives the certificate-authentication leg of a TLS 1.3 handshake. It checks a
 * CertificateRequest's extensions and request context, picks a certificate chain, and sends
 * Certificate, CertificateVerify and Finished messages through the connection state.
 * AuthenticateClientCertificate picks a chain via SelectClientCertificateChain, sends the
 * Certificate message and then chains SendCertificateVerify; BuildCertificateEntries later
 * produces Finished. Each sent message is appended to the caller's shared entries list. When the
 * request carries a non-empty context, the request, Certificate and CertificateVerify bytes are
 * also added to the transcript in that order. Steps are composed with DeferredExtensions, so each
 * one runs only after the previous serialize-and-process step yields.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

#endregion Using directives

/// <summary>
/// Common logic for CertificateRequest and Certificate messages.
/// </summary>
internal static class CertificateAuthLogic
{
	/// <summary>
	/// The name states the requirement, so this text is raised when the context is empty;
	/// ZeroLengthContextMessage likewise is raised when it is not.
	/// </summary>
	public const string NonEmptyContextMessage = "Certificate request context cannot be empty.";
	public const string ZeroLengthContextMessage = "Certificate request context should have zero length.";
	private const string RequiredSignatureAlgorithmsMessage = "Required one SignatureAlgorithms extension.";
	private const string NoCertificateSelectedMessage = "No certificate can be selected.";
	private const string InvalidAuthoritiesCountMessage = "CertificateAuthorities extension - invalid number of extensions (expected 0 or 1).";

	public static AsyncResult<Unit> ValidateCertificateAuthorities(CertificateRequestMessage msg)
	{
		// Zero extensions is accepted. More than one is rejected because
		// SelectClientCertificateChain reads it with SingleOrDefault, which throws on duplicates.
		int nAuthExtensions = msg.GetExtensions(ExtensionType.CertificateAuthorities).Count();
		if (nAuthExtensions > 1) return ErrorFactory.IllegalParameter("AuthMessagesCommonLogic/checkCertificateAuthorities - " + InvalidAuthoritiesCountMessage);
		return Unit.Value;
	}

	public static AsyncResult<Unit> ValidateSignatureAlgorithms(CertificateRequestMessage msg)
	{
		int nSignatureExtensions = msg.GetExtensions(ExtensionType.SignatureAlgorithms).Count();
		// Exactly one is required because SendCertificateVerify reads the request's
		// SignatureAlgorithms extension with Single, which throws on none or several.
		if (nSignatureExtensions != 1) return ErrorFactory.IllegalParameter("AuthMessagesCommonLogic/checkSignatureAlgorithmsExtension - " + RequiredSignatureAlgorithmsMessage);
		return Unit.Value;
	}

	public static AsyncResult<Unit> ValidateEmptyRequestContext(CertificateRequestMessage msg)
	{
		// Any byte fails here; for example, a 1-byte context gives Count 1 and an IllegalParameter
		// error.
		if (msg.RequestContext.Count > 0)
			return ErrorFactory.IllegalParameter(
				"AuthMessagesCommonLogic/CheckIsEmptyCertificateRequestContext - " + ZeroLengthContextMessage);
		return Unit.Value;
	}

	public static AsyncResult<Unit> ValidateNonEmptyRequestContext(CertificateRequestMessage msg)
	{
		if (msg.RequestContext.Count == 0)
			return ErrorFactory.IllegalParameter(
				"AuthMessagesCommonLogic/CheckIsNonEmptyCertificateRequestContext - " + NonEmptyContextMessage);
		return Unit.Value;
	}

	/// <summary>
	/// Returns the selected chain (possibly empty on the client) after the Certificate and, when a
	/// chain exists, CertificateVerify messages have been sent and recorded.
	/// </summary>
	public static AsyncResult<Optional<CertificateChain>> AuthenticateClientCertificate(
		Optional<CertificateRequestMessage> certificateRequest, Segment<CertificateChain> certificateChains,
		ChannelStateBase channelState, bool requiresClientAuth, List<HandshakeContext> entries,
		CertificateSelector selector, HandshakeContext2 context, HandshakeConnectionStateBase sender,
		Segment<SignatureScheme> signatureSchemes, Segment<SignatureScheme> certificateSignatureSchemes, ILogSink logger)
	{
		AlertLevel role = sender.EndPointRole;
		if (role == AlertLevel.Client)
		{
			// A client that received no request produces no messages, entries or transcript
			// additions and yields an empty chain.
			if (certificateRequest.IsEmpty) return MaybeFactory.None<CertificateChain>();

			logger.Write(LogLevel.Debug, "TLS", "Client certificate authentication was requested.");
		}

		Optional<CertificateChain> selectedChain = SelectClientCertificateChain(selector, certificateChains, certificateRequest, role, signatureSchemes, certificateSignatureSchemes);
		if (role == AlertLevel.Client)
		{
			// On the client an empty selection is not an error, so a Certificate message with no
			// entries is still sent.
			Enumerables.Where(selectedChain, chain => chain.LeafCertificate != null).Switch(
				chain => LogHelper.WriteFormat(logger, LogLevel.Debug, "TLS", "Suitable client certificate is available ('{0}').", new object[] { chain.LeafCertificate.ToString() }),
				() => logger.Write(LogLevel.Debug, "TLS", "No suitable client certificate is available."));
		}
		else if (selectedChain.IsEmpty)
		{
			// The server must present a certificate, so an empty selection aborts before anything
			// is queued or sent.
			return ErrorFactory.HandshakeFailure(NoCertificateSelectedMessage);
		}

		Segment<CertificateEntry> certificateEntries = selectedChain.Match(
			chain => selector.GetCertificateEntries(chain),
			() => Segment<CertificateEntry>.Empty);

		CertificateMessage certificateMessage = new CertificateMessage(
			certificateRequest.Match(request => request.RequestContext, () => Segment<byte>.Empty),
			certificateEntries);
		// Third argument is false and fourth is requiresClientAuth; BuildCertificateEntries fills
		// those positions with isClientCertificate and includeEmptyEntries.
		entries.Add(new HandshakeContext(certificateMessage, channelState, false, requiresClientAuth));

		certificateRequest.Switch(request =>
		{
			// The request must be added before the Certificate message so the transcript follows
			// send order.
			if (!request.HasRequestContext()) return;

			context.AddToTranscript(request.EncodedBytes);
			context.AddToTranscript(certificateMessage.EncodedBytes);
		}, () => { });

		AsyncResult<CertificateMessagePair<HandshakeMessage, HandshakeMessage>> sent = DeferredExtensions.SelectMany(
			sender.SerializeMessage(certificateMessage),
			message => sender.ProcessHandshakeMessage(message),
			(serialized, processed) => new CertificateMessagePair<HandshakeMessage, HandshakeMessage>(serialized, processed));

		// CertificateVerify starts only after Certificate is processed, and the final value is the
		// selected chain rather than the entries list.
		return DeferredExtensions.SelectMany(
			sent,
			pair => SendCertificateVerify(entries, requiresClientAuth, certificateRequest, selector, selectedChain, channelState, context, sender, logger),
			(pair, result) => selectedChain);
	}

	public static Optional<CertificateChain> SelectClientCertificateChain(
		CertificateSelector selector, Segment<CertificateChain> certificateChains, Optional<CertificateRequestMessage> certificateRequest,
		AlertLevel role, Segment<SignatureScheme> signatureSchemes, Segment<SignatureScheme> certificateSignatureSchemes)
	{
		// The server side chooses by signature schemes, while the client side chooses by the
		// authorities the peer listed.
		if (role != AlertLevel.Client)
			return selector.SelectChain(certificateChains, signatureSchemes, certificateSignatureSchemes);

		// SingleOrDefault yields null when the extension is absent, which becomes an empty
		// authorities segment below.
		Extension extension = certificateRequest.Match<Extension>(
			request => request.GetExtensions(ExtensionType.CertificateAuthorities).SingleOrDefault(),
			() => null);

		Segment<DistinguishedName> authorities = extension == null
			? Segment<DistinguishedName>.Empty
			: extension.As<CertificateAuthoritiesExtension>().Authorities;

		return selector.SelectByAuthorities(authorities);
	}

	public static AsyncResult<List<HandshakeContext>> BuildCertificateEntries(
		List<HandshakeContext> entries, bool includeEmptyEntries,
		Func<Secret, TranscriptHash, HashingAlgorithmId, Segment<byte>> computeVerifyData,
		ChannelStateBase channelState, bool isClientCertificate, HandshakeContext2 context, HandshakeConnectionStateBase sender)
	{
		// The Finished entry is added only once the message has been serialized and processed; the
		// result is the same list instance passed in.
		AsyncResult<FinishedMessagePair<FinishedMessage, HandshakeContext>> finished = DeferredExtensions.Select(
			CreateFinishedMessage(channelState.Keys, computeVerifyData, context, sender),
			message => new FinishedMessagePair<FinishedMessage, HandshakeContext>(
				message, AddFinishedEntry(message, channelState, entries, includeEmptyEntries, isClientCertificate)));

		return DeferredExtensions.Select(finished, pair => entries);
	}

	#region helpers

	private static AsyncResult<List<HandshakeContext>> SendCertificateVerify(
		List<HandshakeContext> entries, bool requiresClientAuth, Optional<CertificateRequestMessage> certificateRequest,
		CertificateSelector selector, Optional<CertificateChain> selectedChain, Optional<ChannelStateBase> channelState,
		HandshakeContext2 context, HandshakeConnectionStateBase sender, ILogSink logger)
	{
		// Without a chain there is nothing to sign, so the list comes back unchanged.
		if (selectedChain.IsEmpty) return entries;

		// Without a request, the schemes come from the most recent outgoing ClientHelloMessage.
		// Single throws unless exactly one SignatureAlgorithms extension is present.
		SignatureSchemeListExtension signatureExtension = certificateRequest.Match(
				request => request.GetExtensions(ExtensionType.SignatureAlgorithms),
				() => sender.GetOutgoingMessages<ClientHelloMessage>().Last().GetExtensions(ExtensionType.SignatureAlgorithms))
			.Single()
			.As<SignatureSchemeListExtension>();

		ClientHandshakeSettings settings = sender.Settings;
		// Intersect keeps the peer's order, drops duplicates and anything absent from local
		// settings; for example, peer [A, B, C] with settings [C, A] gives [A, C].
		IEnumerable<SignatureScheme> signatureAlgorithms = Enumerable.Intersect<SignatureScheme>(
			signatureExtension.SignatureSchemes, settings.SignatureAlgorithms);

		if (sender.EndPointRole == AlertLevel.Client)
			logger.Write(LogLevel.Info, "TLS", "Performing client certificate authentication.");

		// Signs context.TranscriptHash as it stands after the Certificate-step additions, so this
		// must run after those additions.
		SignatureParameters2 signature = selector.CreateSignature(
			selectedChain.GetValue().LeafCertificate, signatureAlgorithms, context.TranscriptHash, sender.EndPointRole);

		CertificateVerifyMessage verifyMessage = new CertificateVerifyMessage(signature.SignatureAlgorithm, signature.Signature);
		entries.Add(new HandshakeContext(verifyMessage, channelState, false, requiresClientAuth));

		AsyncResult<CertificateVerifyPair<HandshakeMessage, HandshakeMessage>> sent = DeferredExtensions.SelectMany(
			sender.SerializeMessage(verifyMessage),
			message => sender.ProcessHandshakeMessage(message),
			(serialized, processed) => new CertificateVerifyPair<HandshakeMessage, HandshakeMessage>(serialized, processed));

		// The transcript is extended only after CertificateVerify is processed, keeping the same
		// ordering rule as the Certificate step.
		return DeferredExtensions.SelectMany(
			sent,
			pair => NotifyCertificateVerify(context, certificateRequest, verifyMessage),
			(pair, unit) => entries);
	}

	private static AsyncResult<Unit> NotifyCertificateVerify(
		HandshakeContext2 context, Optional<CertificateRequestMessage> certificateRequest, CertificateVerifyMessage verifyMessage)
	{
		// Only a request with a non-empty context extends the transcript; with no request, nothing
		// is added.
		certificateRequest.Switch(request =>
		{
			if (request.HasRequestContext())
				context.AddToTranscript(verifyMessage.EncodedBytes);
		}, () => { });
		return Unit.Value;
	}

	private static AsyncResult<FinishedMessage> CreateFinishedMessage(
		KeySet keys, Func<Secret, TranscriptHash, HashingAlgorithmId, Segment<byte>> computeVerifyData,
		HandshakeContext2 context, HandshakeConnectionStateBase sender)
	{
		Secret secret;
		// Each side uses its own secret: ClientSecret for the client role, ServerSecret for any
		// other role.
		if (sender.EndPointRole == AlertLevel.Client)
			secret = keys.ClientSecret;
		else
			secret = keys.ServerSecret;

		TranscriptHash transcriptHash = context.TranscriptHash;
		// Verify data covers the transcript hash at this moment, so every earlier handshake
		// message must already be in the transcript.
		Segment<byte> verifyData = computeVerifyData(secret, transcriptHash, context.HashAlgorithm);
		FinishedMessage finished = new FinishedMessage(verifyData);

		// The result is the Finished message itself, yielded once serialization and processing
		// complete.
		return DeferredExtensions.SelectMany(
			sender.SerializeMessage(finished),
			message => sender.ProcessHandshakeMessage(finished),
			(serialized, processed) => finished);
	}

	private static HandshakeContext AddFinishedEntry(
		FinishedMessage message, ChannelStateBase channelState, ICollection<HandshakeContext> entries,
		bool includeEmptyEntries, bool isClientCertificate)
	{
		// Unlike the Certificate and CertificateVerify entries, which pass false third, this
		// passes isClientCertificate third and includeEmptyEntries fourth.
		HandshakeContext entry = new HandshakeContext(message, channelState, isClientCertificate, includeEmptyEntries);
		entries.Add(entry);
		return entry;
	}

	#endregion
}
