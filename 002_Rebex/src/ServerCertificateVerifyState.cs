/*
 * Handles the client's processing of a server's TLS 1.3 CertificateVerify message. DispatchMessage
 * runs a chain of result-returning steps. ParseCertificate checks the signature algorithm, builds
 * and validates the server chain and verifies the signature over the transcript hash.
 * StoreCertificateChain then records the chain on the state and in the connection settings. A
 * successful run moves to the state created for NewSessionTicket. Any failing check yields a TLS
 * alert result instead.
 */
using System;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

/// <summary>
/// Implementation of the client side of the Cert.Verify state.
/// </summary>
internal class ServerCertificateVerifyState : HandshakeConnectionState
{
    #region Constants
    /// <summary>
    /// Alert texts for the algorithm checks in ParseCertificate; each is appended to a prefix
    /// naming the failing method.
    /// </summary>
    private const string CertificateVerifyAndClientSHUnSupportedSigAlg =
        "CertificateVerify signature uses signature algorithm which is not allowed by " +
        "the ClientHello-SignatureAlgorithms extension.";

    private const string CertificateVerifyAndTls13UnSupportedSigAlg =
        "CertificateVerify signature uses signature algorithm which is not allowed by " +
        "TLS 1.3 protocol.";

    private const string CertificateVerifyUnSupportedBySigAlgo =
        "CertificateVerify signature uses signature algorithm which is not compatible with the provided " +
        "certificate's public key.";

    /// <summary>
    /// Format string whose {0} receives the ErrorCode3 value returned by chain verification.
    /// </summary>
    private const string ServerCertValidationFailedMessage =
        "Validation of Server Certificate failed with: {0}.";

    private const string ErrorInSignature =
        "Bad Server CertificateVerify.Signature.";

    private const string ErrUnableToBuildCertChain =
        "Cannot build valid certificate chain.";
    #endregion

    /// <summary>
    /// Does the algorithm checks, chain building, chain validation and public-key signature
    /// verification.
    /// </summary>
    private readonly ICertificateHandler _certificateService;
    /// <summary>
    /// Its Options receives the client/server certificate pair once verification succeeds.
    /// </summary>
    private readonly IConnectionSettings _tlsConnectionInfo;

    /// <summary>
    /// Initializes an instance class.
    /// </summary>
    /// <param name="factory">The factory that creates the handshake states.</param>
    /// <param name="previousState">The previous handshake state.</param>
    /// <param name="serializer">The handshake message serializer.</param>
    /// <param name="certificateService">The certificate service.</param>
    /// <param name="tlsConnectionInfo">Tls connection information structure.</param>
    public ServerCertificateVerifyState(
        IHandshakeFactory factory,
        HandshakeConnectionState previousState,
        IMessageSerializer serializer,
        ICertificateHandler certificateService,
        IConnectionSettings tlsConnectionInfo
    )
        : base(factory, serializer, previousState, HandshakeMessageType.EncryptedExtensions)
    {
        // Both services are used on every dispatch, so null is rejected here rather than at first
        // use.
        if (certificateService is null) throw new ArgumentNullException(nameof(certificateService));
        if (tlsConnectionInfo is null) throw new ArgumentNullException(nameof(tlsConnectionInfo));

        _certificateService = certificateService;
        _tlsConnectionInfo = tlsConnectionInfo;
    }

    #region Methods
    /// <summary>
    ///  Processing the CertificateVerify message.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(CertificateVerifyMessage message)
    {
        // The steps run in order: parse and verify, then ProcessMessage, then storing the chain.
        // The chain from the first step is carried along in anonymous pairs so the storing step
        // can use it, and the final transition ignores the intermediate values.
        return ParseCertificate(message)
            .SelectManyWithResult(
                (chain) => ProcessMessage(message),
                (chain, processed) => new { chain, processed }
            ).SelectManyWithResult(
                (pair) => StoreCertificateChain(pair.chain),
                (pair, stored) => new { pair, stored }
            ).Select(
                (pair) => new StateTransition(
                    HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.NewSessionTicket, ProtocolSettings)
                )
            );
    }

    private TlsResult<CertificateChain> ParseCertificate(CertificateVerifyMessage message)
    {
        ClientStartHandshakePseudoMessage startMessage = GetSingleMessageOfType<ClientStartHandshakePseudoMessage>().GetValue();
        // Uses the latest recorded ClientHello when several are present. Single throws if the
        // SignatureAlgorithms extension is absent or repeated.
        ClientHelloMessage2 clientHello = GetMessagesOfType<ClientHelloMessage2>().Last();
        CertificateMessage certificateMessage = GetSingleMessageOfType<CertificateMessage>().GetValue();
        HandshakeOptions options = startMessage.HandshakeSettings;
        SignatureScheme expectedAlgorithm = message.SignatureAlgorithm;
        SignatureSchemeListExtension signatureAlgorithms = clientHello
            .FindExtensions(ExtensionType.SignatureAlgorithms)
            .Single()
            .As<SignatureSchemeListExtension>();
        DataBuffer<SignatureScheme> schemes = signatureAlgorithms.SignatureSchemes;

        // The server may sign only with a scheme the client offered; for example, if the client
        // listed only ECDSA schemes, an RSA-PSS CertificateVerify is rejected here with
        // illegal_parameter.
        if (!schemes.Any((scheme) => scheme == expectedAlgorithm))
            return TlsAlert.IllegalParameterAlert(
                "ClientWaitForCertificateVerifyState/parseCertificate  - " +
                CertificateVerifyAndClientSHUnSupportedSigAlg
            );

        // A scheme offered by the client can still be unacceptable for TLS 1.3, so this is a
        // second, separate check.
        if (!_certificateService.IsTls13SignatureScheme(expectedAlgorithm))
            return TlsAlert.IllegalParameterAlert(
                "ClientWaitForCertificateVerifyState/parseCertificate  - " +
                CertificateVerifyAndTls13UnSupportedSigAlg
            );

        Optional<CertificateChain> certChain = _certificateService.BuildCertificateChain(certificateMessage.CertificateList);
        // A chain that cannot be built from the Certificate message's list is reported as
        // decode_error, not illegal_parameter.
        if (certChain.IsEmpty)
            return TlsAlert.DecodeErrorAlert(
                "ClientWaitForCertificateVerifyState/parseCertificate  - " +
                ErrUnableToBuildCertChain
            );

        // The built chain is disposed on leaving this block, so the success value is produced
        // through CloneChain rather than returning chain itself.
        using (CertificateChain chain = certChain.GetValue())
        {
            // Rejects a scheme that does not fit the certificate's public key, such as an ECDSA
            // scheme with an RSA key.
            if (!_certificateService.VerifyCertificate(chain, expectedAlgorithm))
                return TlsAlert.IllegalParameterAlert(
                    "ClientWaitForCertificateVerifyState/parseCertificate  - " +
                    CertificateVerifyUnSupportedBySigAlgo
                );

            // Chain validation runs before the signature check. If it succeeds, the transcript
            // hash is taken from HashService and the signature is checked against it. Only then is
            // the clone produced.
            return VerifyCertificate(_certificateService, chain, options.Credentials)
                .Select(
                    (unit) => HashService.GetValue().TranscriptHash
                ).SelectManyWithResult(
                    (transcriptHash) => ValidateSignature(chain, message, transcriptHash),
                    (transcriptHash, validated) => validated
                ).Select(
                    (validated) => chain.CloneChain()
                );
        }
    }

    private TlsResult<Unit> StoreCertificateChain(CertificateChain chain)
    {
        // Two clones are stored, one here and one in the connection settings.
        PeerCertificateChain = chain.CloneChain();

        // Keeps whatever client certificate chain the existing Options held (possibly none) and
        // pairs it with the server chain.
        _tlsConnectionInfo.Options = new CertificatePair(
            _tlsConnectionInfo.Options.Map((pair) => pair.ClientCertificateChain).Flatten(),
            chain.CloneChain()
        );

        return Unit.Value;
    }

    private TlsResult<Unit> VerifyCertificate(
        ICertificateHandler certificateService, CertificateChain chain, ServerNameExtension serverName
    )
    {
        // The log line includes the leaf's display name only when a leaf certificate exists.
        if (chain.LeafCertificate == null)
            Logger.Write(LogLevel.Debug, "TLS", "Verifying server certificate.");
        else
            LogWriter.WriteFormat(
                Logger,
                LogLevel.Debug,
                "TLS",
                "Verifying server certificate ('{0}').",
                new object[] { chain.LeafCertificate.GetDisplayName() }
            );

        ErrorCode3 result = certificateService.VerifyCertificateChain(chain, serverName);

        LogWriter.WriteFormat(Logger, LogLevel.Debug, "TLS", "Certificate verification result: {0}.", new object[] { result });

        // Any code other than Success becomes an alert. Its description is mapped from the code,
        // and it carries a validation error naming the "server" side and the host name.
        if (ErrorCode3.Success == result) return Unit.Value;

        return TlsAlert.CreateAlertWithException(
            "ClientWaitForCertificateVerifyState/verifyCertificate - " +
            StringFormatter.Format(ServerCertValidationFailedMessage, new object[] { result }),
            TlsValueHelpers.GetAlertDescription(result),
            ErrorFactory.CreateValidationError(result, "server", chain, serverName.HostName)
        );
    }

    /// <summary>
    /// Handles signature verification.
    /// </summary>
    private TlsResult<Unit> ValidateSignature(
        CertificateChain chain,
        CertificateVerifyMessage message,
        DataBuffer<byte> transcriptHash
    )
    {
        Logger.Write(LogLevel.Debug, "TLS", "Verifying server identity (signature of the CertificateVerify message).");

        // Checks the signature from the leaf certificate's public key over the transcript hash
        // with the message's scheme. A mismatch produces decrypt_error.
        if (!_certificateService.VerifyWithPublicKey(
            chain.LeafCertificate,
            message.Signature,
            message.SignatureAlgorithm,
            transcriptHash,
            ReadPhase.Header
        )) return TlsAlert.DecryptErrorAlert(
            "ClientWaitForCertificateVerifyState/validateSignature - " +
            ErrorInSignature
        );

        return Unit.Value;
    }
    #endregion
}
