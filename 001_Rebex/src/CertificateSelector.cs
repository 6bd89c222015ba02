using System;
using System.Collections.Generic;
using Rebex.Security.Certificates;

/// <summary>
/// The certificate work of a TLS 1.3 handshake (RFC 8446 4.4.2 and 4.4.3): choosing this end's
/// chain, building the peer's chain from its Certificate message and validating it, and making and
/// checking CertificateVerify signatures.
/// </summary>
internal interface CertificateSelector : IDisposable
{
	/// <summary>The Certificate message entries for a chain, leaf first.</summary>
	Segment<CertificateEntry> GetCertificateEntries(CertificateChain chain);

	/// <summary>
	/// A chain whose signatures use the schemes the peer accepts, or none. The second list is the
	/// peer's signature_algorithms_cert, the schemes it accepts in certificates.
	/// </summary>
	Optional<CertificateChain> SelectChain(Segment<CertificateChain> chains, Segment<SignatureScheme> signatureSchemes, Segment<SignatureScheme> certificateSignatureSchemes);

	/// <summary>A client chain issued by one of the authorities the server names, or none.</summary>
	Optional<CertificateChain> SelectByAuthorities(Segment<DistinguishedName> authorities);

	/// <summary>Signs the transcript hash with the certificate's private key, under one of the schemes.</summary>
	SignatureParameters2 CreateSignature(Certificate certificate, IEnumerable<SignatureScheme> signatureSchemes, TranscriptHash transcriptHash, AlertLevel role);

	bool IsSignatureSchemeSupported(SignatureScheme signatureScheme);

	/// <summary>The peer's chain from its Certificate message, or none when no chain can be built.</summary>
	Optional<CertificateChain> BuildCertificateChain(Segment<CertificateEntry> entries);

	/// <summary>Whether the key of the chain's leaf can sign under the scheme.</summary>
	bool IsSignatureSchemeCompatible(CertificateChain chain, SignatureScheme signatureScheme);

	HashAlgorithmType ValidateCertificateChain(CertificateChain chain, ServerName2 serverName);

	/// <summary>Checks a CertificateVerify signature that the given end made over the transcript hash.</summary>
	bool VerifySignature(Certificate certificate, Segment<byte> signature, SignatureScheme signatureScheme, Segment<byte> transcriptHash, AlertLevel role);
}
