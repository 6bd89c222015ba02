/*
 * Handles the server's CertificateVerify message during a TLS 1.3 client handshake. The signature
 * scheme must first pass the ClientHello signature_algorithms list and the certificate service's
 * own support check. The server chain is then built from the earlier Certificate message, checked
 * for a public key that fits the scheme, validated, and used to verify the signature over the
 * transcript hash. A clone of the chain is stored on the state and in the connection info before
 * moving to WaitFinished.
 */
using System;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

internal class ServerCertificateVerifyState : HandshakeConnectionStateBase
{
	private const string SignatureAlgorithmIncompatibleWithClientHelloSignatureAlgorithmsExtension = "CertificateVerify signature uses signature algorithm which is not allowed by the ClientHello-SignatureAlgorithms extension.";

	private const string SignatureAlgorithmIncompatibleWithTls13 = "CertificateVerify signature uses signature algorithm which is not allowed by TLS 1.3 protocol.";

	private const string SignatureAlgorithmIncompatibleWithPublicKey = "CertificateVerify signature uses signature algorithm which is not compatible with the provided certificate's public key.";

	private const string CertificateValidationFailedWithError = "Validation of Server Certificate failed with: {0}.";

	private const string BadCertificateVerifySignature = "Bad Server CertificateVerify.Signature.";

	private const string BadDerivedCertificateChain = "Cannot build valid certificate chain.";

	private readonly CertificateSelector m_certificateService;

	private readonly TlsConnectionInfo m_tlsConnectionInfo;

	public ServerCertificateVerifyState(ConnectionContext context, HandshakeConnectionStateBase previousState, CipherSuiteRegistry cipherSuites, CertificateSelector certificateService, TlsConnectionInfo tlsConnectionInfo)
		: base(context, cipherSuites, previousState, ConnectionInfo.WaitCertificateVerify)
	{
		if (certificateService == null)
		{
			throw new ArgumentNullException("certificateService");
		}
		if (tlsConnectionInfo == null)
		{
			throw new ArgumentNullException("tlsConnectionInfo");
		}
		m_certificateService = certificateService;
		m_tlsConnectionInfo = tlsConnectionInfo;
	}

	protected override AsyncResult<StateTransition> ProcessMessage(CertificateVerifyMessage message)
	{
		// ParseCertificate runs before ProcessHandshakeMessage, so the transcript hash it reads is
		// taken before this message is handled. TLS 1.3 signs the transcript up to the Certificate
		// message, not the CertificateVerify itself. Any failed step stops the chain with its
		// error, and no certificate is stored.
		return from managedServerCertificateClone in ParseCertificate(message)
			from handshakeMessage in ProcessHandshakeMessage(message)
			from certificateStored in StoreCertificate(managedServerCertificateClone)
			let waitFinishedState = StateFactory.Create(this, ConnectionInfo.WaitFinished, MessageFlags)
			select new StateTransition(waitFinishedState);
	}

	private AsyncResult<CertificateChain> ParseCertificate(CertificateVerifyMessage certificateVerifyMessage)
	{
		var clientStartHandshake = GetSingleOutgoingMessage<ClientStartHandshakeMessage>().GetValue();
		// Last picks the most recently sent ClientHello when more than one was sent.
		var clientHello = GetOutgoingMessages<ClientHelloMessage>().Last();
		var certificateMessage = GetSingleOutgoingMessage<CertificateMessage>().GetValue();
		var settings = clientStartHandshake.Settings;
		var signatureAlgorithm = certificateVerifyMessage.SignatureScheme;
		// Single throws if the ClientHello has no signature_algorithms extension or has more than
		// one.
		var signatureAlgorithmsExtension = clientHello.GetExtensions(ExtensionType.SignatureAlgorithms).Single().As<SignatureSchemeListExtension>();
		var signatureAlgorithms = signatureAlgorithmsExtension.SignatureSchemes;
		// The scheme must appear in the client's offered list, even if the certificate service
		// could handle it.
		if (!signatureAlgorithms.Any(scheme => scheme == signatureAlgorithm))
		{
			return ErrorFactory.IllegalParameter("ClientWaitForCertificateVerifyState/parseCertificate  - " + SignatureAlgorithmIncompatibleWithClientHelloSignatureAlgorithmsExtension);
		}
		if (!m_certificateService.IsSignatureSchemeSupported(signatureAlgorithm))
		{
			return ErrorFactory.IllegalParameter("ClientWaitForCertificateVerifyState/parseCertificate  - " + SignatureAlgorithmIncompatibleWithTls13);
		}
		// An empty result means no chain could be built from the received entries, which is
		// reported as a bad certificate.
		var certificateChainResult = m_certificateService.BuildCertificateChain(certificateMessage.CertificateEntries);
		if (certificateChainResult.IsEmpty)
		{
			return ErrorFactory.BadCertificate("ClientWaitForCertificateVerifyState/parseCertificate  - " + BadDerivedCertificateChain);
		}
		// The chain is disposed when this block exits, which is why the query below returns a
		// clone rather than the chain itself.
		using (var certificateChain = certificateChainResult.GetValue())
		{
			// Checks that the chain's public key can produce a signature of the scheme the server
			// chose.
			if (!m_certificateService.IsSignatureSchemeCompatible(certificateChain, signatureAlgorithm))
			{
				return ErrorFactory.IllegalParameter("ClientWaitForCertificateVerifyState/parseCertificate  - " + SignatureAlgorithmIncompatibleWithPublicKey);
			}
			return from certificateVerified in VerifyCertificate(m_certificateService, certificateChain, settings.Protocol)
				let transcriptHash = TranscriptHash.GetValue().Hash
				from signatureValidated in ValidateSignature(certificateChain, certificateVerifyMessage, transcriptHash)
				let chainManagedClone = certificateChain.Clone()
				select chainManagedClone;
		}
	}

	private AsyncResult<Unit> StoreCertificate(CertificateChain certificateChain)
	{
		// Each destination gets its own clone, so disposing one copy does not affect the other.
		LocalCertificates = certificateChain.Clone();
		// Keeps the client chains from the existing holders, flattened into one sequence, and
		// pairs them with the new server chain.
		m_tlsConnectionInfo.CertificateChains = new ChainHolder(Enumerables.Flatten(Enumerables.Map(m_tlsConnectionInfo.CertificateChains, holder => holder.ClientCertificateChain)), certificateChain.Clone());
		return Unit.Default;
	}

	private AsyncResult<Unit> VerifyCertificate(CertificateSelector certificateService, CertificateChain derivedCertificateChain, ServerName2 serverName)
	{
		// The subject name is logged only when the chain has a leaf certificate.
		if (derivedCertificateChain.LeafCertificate != null)
		{
			LogHelper.Write(Logger, LogLevel.Debug, "TLS", "Verifying server certificate ('{0}').", new object[] { derivedCertificateChain.LeafCertificate.GetSubjectName() });
		}
		else
		{
			Logger.Write(LogLevel.Debug, "TLS", "Verifying server certificate.");
		}
		var certificateVerificationResult = certificateService.ValidateCertificateChain(derivedCertificateChain, serverName);
		LogHelper.Write(Logger, LogLevel.Debug, "TLS", "Certificate verification result: {0}.", new object[] { certificateVerificationResult });
		// Any result other than Success fails the handshake. The error carries the mapped result
		// and details naming the "server" side, the chain and the host name.
		if (certificateVerificationResult != HashAlgorithmType.Success)
		{
			return ErrorFactory.CertificateValidationFailed("ClientWaitForCertificateVerifyState/verifyCertificate - " + StringFormatter.Format(CertificateValidationFailedWithError, new object[] { certificateVerificationResult }), TlsHelpers.MapHashAlgorithm(certificateVerificationResult), CertificateErrorDetails.Create(certificateVerificationResult, "server", derivedCertificateChain, serverName.HostName));
		}
		return Unit.Default;
	}

	private AsyncResult<Unit> ValidateSignature(CertificateChain derivedCertificateChain, CertificateVerifyMessage certificateVerifyMessage, Segment<byte> messageHash)
	{
		Logger.Write(LogLevel.Debug, "TLS", "Verifying server identity (signature of the CertificateVerify message).");
		// Only the leaf certificate's key is used to check the signature over the given hash. A
		// false result is reported as a decrypt_error alert.
		if (!m_certificateService.VerifySignature(derivedCertificateChain.LeafCertificate, certificateVerifyMessage.Signature, certificateVerifyMessage.SignatureScheme, messageHash, AlertLevel.Server))
		{
			return ErrorFactory.DecryptError("ClientWaitForCertificateVerifyState/validateSignature - " + BadCertificateVerifySignature);
		}
		return Unit.Default;
	}
}
