/*
 * Builds, validates and sends the messages that answer a certificate request during a TLS
 * 1.3-style handshake. The Check methods test a request's extensions and its request context, and
 * they return an illegal-parameter alert when a rule is broken. ProcessClientCertificateRequest
 * selects a certificate chain and sends a Certificate message, then SendCertificateVerify signs
 * the current transcript hash and sends CertificateVerify. BuildCertificateEntries sends Finished.
 * These steps share the certificateMessages list, the hash service and the connection. Each
 * message is serialized and then processed through the connection, and a failure travels in
 * TlsResult, which stops the later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;


internal static class ClientAuthMessages {
    public const string ZeroLengthRequestContextError = "Certificate request context should have zero length.";
    public const string EmptyRequestContextError = "Certificate request context cannot be empty.";
    private const string ERROR_SIGALGSEXT = "Required one SignatureAlgorithms extension.";
    private const string ERROR_NO_CERTIFICATE_SELECTED = "No certificate can be selected.";
    private const string ERROR_CAEXT = "CertificateAuthorities extension - invalid number of extensions (expected 0 or 1).";


    public static TlsResult<Unit> CheckCertificateAuthorities(CertificateRequestMessage2 cr) {
        // Zero or one CertificateAuthorities extension passes and two or more fail.
        // SelectClientCertificate depends on this, because its SingleOrDefault throws when more
        // than one is present.
        if (cr.FindExtensions(ExtensionType.CertificateAuthorities).Count() > 1) { return TlsAlert.IllegalParameterAlert($"AuthMessagesCommonLogic/checkCertificateAuthorities - {ERROR_CAEXT}"); }
        return Unit.Value;
    }


    public static TlsResult<Unit> CheckSignatureAlgorithmsExtension(CertificateRequestMessage2 cr) {
        // The request must carry exactly one SignatureAlgorithms extension, so zero and two both
        // fail. SendCertificateVerify calls Single on the same lookup.
        if (cr.FindExtensions(ExtensionType.SignatureAlgorithms).Count() != 1) { return TlsAlert.IllegalParameterAlert($"AuthMessagesCommonLogic/checkSignatureAlgorithmsExtension - {ERROR_SIGALGSEXT}"); }
        return Unit.Value;
    }


    public static TlsResult<Unit> CheckIsEmptyCertificateRequestContext(CertificateRequestMessage2 cr) {
        // A context of length 0 passes here, and length 1 or more returns the alert.
        // CheckIsNonEmptyCertificateRequestContext below applies the opposite rule.
        if (cr.CertificateRequestContext.Length > 0) { return TlsAlert.IllegalParameterAlert($"AuthMessagesCommonLogic/CheckIsEmptyCertificateRequestContext - {ZeroLengthRequestContextError}"); }
        return Unit.Value;
    }

    public static TlsResult<Unit> CheckIsNonEmptyCertificateRequestContext(CertificateRequestMessage2 cr) {
        if (cr.CertificateRequestContext.Length == 0) { return TlsAlert.IllegalParameterAlert($"AuthMessagesCommonLogic/CheckIsNonEmptyCertificateRequestContext - {EmptyRequestContextError}"); }
        return Unit.Value;
    }

    public static TlsResult<Optional<CertificateChain>> ProcessClientCertificateRequest(
        Optional<CertificateRequestMessage2> cr,
        DataBuffer<CertificateChain> clientIdentities,
        HandshakeStateBase state,
        bool isClientAuth,
        List<HandshakeContext2> certificateMessages,
        ICertificateHandler certificateHandler,
        IHashService hashService,
        HandshakeConnectionState connection,
        DataBuffer<SignatureScheme> signatureAlgorithms,
        DataBuffer<SignatureScheme> signatureAlgorithmsCert,
        ILogWriter2 logger
        ) {
        // The role is read once and picks the branch at every later step in this method.
        ReadPhase role = connection.Role;
        if (role == ReadPhase.Header) {
            // Under the Header role, an absent request ends the method with None and sends
            // nothing. Other roles go on even without a request.
            if (cr.IsNone) {
                return ListFactory.None<CertificateChain>();
            }
            logger.Write(LogLevel.Debug, "TLS", "Client certificate authentication was requested.");
        }
        Optional<CertificateChain> chain = SelectClientCertificate(certificateHandler, clientIdentities, cr, role, signatureAlgorithms, signatureAlgorithmsCert);
        if (role == ReadPhase.Header) {
            // The subject is logged only when a chain exists and has a leaf certificate. Under
            // Header, having no chain is not an error, and an empty Certificate message is still
            // sent.
            OptionalExtensions.Where(chain, chain2 => chain2.LeafCertificate != null).Switch(
                chain2 => LogWriter.Write(logger, LogLevel.Debug, "TLS", "Suitable client certificate is available ('{0}').", new object[] { chain2.LeafCertificate.GetSubjectName() }),
                () => logger.Write(LogLevel.Debug, "TLS", "No suitable client certificate is available.")
            );
        }
        else {
            // Under roles other than Header, failing to find a chain stops the handshake with a
            // handshake-failure alert.
            if (chain.IsNone) {
                return TlsAlert.HandshakeFailureAlert(ERROR_NO_CERTIFICATE_SELECTED);
            }
        }
        // With no chain the entry list is empty, so the Certificate message carries no
        // certificates.
        DataBuffer<CertificateEntry> entries = chain.Match(x => certificateHandler.CreateCertificateEntries(x), () => DataBuffer<CertificateEntry>.Empty);
        // The request context is echoed from the request. When there is no request, the context is
        // empty.
        CertificateMessage certificateMessage = new CertificateMessage(cr.Match(x => x.CertificateRequestContext, () => DataBuffer<byte>.Empty), entries);
        // The context is recorded in the shared list before serialization, so it stays in the list
        // even if sending fails later.
        certificateMessages.Add(new HandshakeContext2(certificateMessage, state, false, isClientAuth));
        // When HasRequestContext is true, the request bytes and then the certificate bytes are
        // appended to the transcript in that order. That happens before CertificateVerify signs
        // the current hash.
        cr.Switch(x => {
            if (x.HasRequestContext()) {
                hashService.Append(x.Data);
                hashService.Append(certificateMessage.Data);
            }
        }, () => { });

        // ProcessMessage runs only if serialization succeeded. The first failure is carried
        // forward.
        TlsResult<CertificateMessagePair<HandshakeMessage2, HandshakeMessage2>> processed = ResultMonadExtensions.SelectManyWithResult(
            connection.SerializeMessage(certificateMessage),
            msg => connection.ProcessMessage(msg),
            (msg, result) => new CertificateMessagePair<HandshakeMessage2, HandshakeMessage2>(msg, result));
        // On success the method continues with CertificateVerify. It returns the selected chain,
        // not the updated message list.
        return ResultMonadExtensions.SelectManyWithResult(
            processed,
            pair => SendCertificateVerify(certificateMessages, isClientAuth, cr, certificateHandler, chain, state, hashService, connection, logger),
            (pair, sent) => chain);
    }

    public static Optional<CertificateChain> SelectClientCertificate(
        ICertificateHandler certificateHandler,
        DataBuffer<CertificateChain> certificates,
        Optional<CertificateRequestMessage2> cr,
        ReadPhase role,
        DataBuffer<SignatureScheme> signatureAlgorithms,
        DataBuffer<SignatureScheme> signatureAlgorithmsCert
    ) {
        // Roles other than Header ignore the request and select only by the two signature-scheme
        // lists.
        if (role != ReadPhase.Header) {
            return certificateHandler.SelectBySignatureSchemes(certificates, signatureAlgorithms, signatureAlgorithmsCert);
        }
        Extension certificateAuthoritiesExtension = cr.Match<Extension>(x => x.FindExtensions(ExtensionType.CertificateAuthorities).SingleOrDefault(), () => null);
        DataBuffer<DistinguishedName> caDistinguishedNames;
        // When there is no CertificateAuthorities extension, an empty name list is passed to
        // SelectByAuthorities.
        if (certificateAuthoritiesExtension == null) {
            caDistinguishedNames = DataBuffer<DistinguishedName>.Empty;
        }
        else {
            caDistinguishedNames = certificateAuthoritiesExtension.As<CertificateAuthoritiesExtension>().Authorities;
        }
        return certificateHandler.SelectByAuthorities(caDistinguishedNames);
    }

    public static TlsResult<List<HandshakeContext2>> BuildCertificateEntries(
        List<HandshakeContext2> certificateMessages,
        bool includeFlag,
        Func<Secret, TranscriptHash, HashingAlgorithmId, DataBuffer<byte>> computeVerifyData,
        HandshakeStateBase state,
        bool allowFlag,
        IHashService hashService,
        HandshakeConnectionState connection) {
        // Finished is sent first. Its context is appended to the list only when sending succeeds,
        // and a failure is returned without adding anything.
        TlsResult<FinishedKeyPair<FinishedMessage, HandshakeContext2>> added = ResultMonadExtensions.Select(
            SendFinished(state.Secrets, computeVerifyData, hashService, connection),
            finished => new FinishedKeyPair<FinishedMessage, HandshakeContext2>(finished, AddFinishedMessage(finished, state, certificateMessages, includeFlag, allowFlag)));
        // The result is the same list instance that was passed in, with the Finished context now
        // added.
        return ResultMonadExtensions.Select(added, pair => certificateMessages);
    }

    private static TlsResult<List<HandshakeContext2>> SendCertificateVerify(
        List<HandshakeContext2> certificateMessages,
        bool isClientAuth,
        Optional<CertificateRequestMessage2> cr,
        ICertificateHandler certificateHandler,
        Optional<CertificateChain> chain,
        Optional<HandshakeStateBase> state,
        IHashService hashService,
        HandshakeConnectionState connection,
        ILogWriter2 logger) {
        // When no chain was selected, no CertificateVerify is sent and the list is returned
        // unchanged.
        if (chain.IsNone) {
            return certificateMessages;
        }
        // The schemes come from the request. When there is no request, they come from the most
        // recent ClientHello. Single throws unless that message holds exactly one
        // SignatureAlgorithms extension.
        SignatureSchemeListExtension signatureAlgorithmsExtension = cr.Match(
            x => x.FindExtensions(ExtensionType.SignatureAlgorithms),
            () => connection.GetMessagesOfType<ClientHelloMessage2>().Last().FindExtensions(ExtensionType.SignatureAlgorithms)
        ).Single().As<SignatureSchemeListExtension>();
        HandshakeOptions options = connection.ConnectionOptions;
        // Intersect keeps the order of the offered schemes and drops duplicates. For example,
        // offered [A, B, C] and configured [C, A] give [A, C].
        IEnumerable<SignatureScheme> schemes = signatureAlgorithmsExtension.SignatureSchemes.Intersect(options.SignatureAlgorithms);
        if (connection.Role == ReadPhase.Header) {
            logger.Write(LogLevel.Info, "TLS", "Performing client certificate authentication.");
        }
        Signature signature = certificateHandler.CreateSignature(chain.GetValue().LeafCertificate, schemes, hashService.CurrentHash, connection.Role);
        CertificateVerifyMessage verifyMessage = new CertificateVerifyMessage(signature.Algorithm, signature.SignatureValue);
        certificateMessages.Add(new HandshakeContext2(verifyMessage, state, false, isClientAuth));

        TlsResult<CertificateVerifyPair<HandshakeMessage2, HandshakeMessage2>> processed = ResultMonadExtensions.SelectManyWithResult(
            connection.SerializeMessage(verifyMessage),
            msg => connection.ProcessMessage(msg),
            (msg, result) => new CertificateVerifyPair<HandshakeMessage2, HandshakeMessage2>(msg, result));
        return ResultMonadExtensions.SelectManyWithResult(
            processed,
            pair => AppendVerifyToTranscript(hashService, cr, verifyMessage),
            (pair, unit) => certificateMessages);
    }

    /// <summary>
    /// This uses the same condition as ProcessClientCertificateRequest. It runs only after
    /// CertificateVerify was serialized and processed without error.
    /// </summary>
    private static TlsResult<Unit> AppendVerifyToTranscript(IHashService hashService, Optional<CertificateRequestMessage2> cr, CertificateVerifyMessage verifyMessage) {
        cr.Switch(x => {
            if (x.HasRequestContext()) {
                hashService.Append(verifyMessage.Data);
            }
        }, () => { });
        return Unit.Value;
    }

    private static TlsResult<FinishedMessage> SendFinished(
        HandshakeSecrets secrets,
        Func<Secret, TranscriptHash, HashingAlgorithmId, DataBuffer<byte>> computeVerifyData,
        IHashService hashService,
        HandshakeConnectionState connection) {
        Secret secret;
        // Under the Header role the Finished verify data uses the client secret, and every other
        // role uses the server secret.
        if (connection.Role == ReadPhase.Header) {
            secret = secrets.ClientSecret;
        }
        else {
            secret = secrets.ServerSecret;
        }
        // The hash is taken before Finished is created, so Finished covers every message appended
        // before it.
        TranscriptHash hash = hashService.CurrentHash;
        DataBuffer<byte> verifyData = computeVerifyData(secret, hash, hashService.HashAlgorithm);
        FinishedMessage finished = new FinishedMessage(verifyData);
        return ResultMonadExtensions.SelectManyWithResult(
            connection.SerializeMessage(finished),
            msg => connection.ProcessMessage(msg),
            (msg, result) => finished);
    }

    private static HandshakeContext2 AddFinishedMessage(FinishedMessage finished, HandshakeStateBase state, ICollection<HandshakeContext2> certificateMessages, bool includeFlag, bool allowFlag) {
        // allowFlag is passed as the third constructor argument and includeFlag as the fourth,
        // which is the reverse of this method's parameter order.
        HandshakeContext2 context = new HandshakeContext2(finished, state, allowFlag, includeFlag);
        certificateMessages.Add(context);
        return context;
    }
}
