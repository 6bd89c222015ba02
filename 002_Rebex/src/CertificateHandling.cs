/*
 * Declares the certificate contract. CertificateChainMode picks one of four chain-building modes.
 * ICertificateHandler builds, finds, merges and exports certificate chains and works with
 * signatures for a certificate. CertificateHandlerBase adds a lookup of distinguished names for a
 * server name extension. Both interfaces are IDisposable.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Certificates;

/// <summary>
/// Strict through Ignore run from 0 to 3, so a default CertificateChainMode is Strict.
/// </summary>
internal enum CertificateChainMode : int
{
	Strict = 0,
	Lenient = 1,
	Permissive = 2,
	Ignore = 3,
}

internal interface ICertificateHandler : IDisposable
{
	DataBuffer<CertificateEntry> BuildChain(CertificateChain chain, CertificateChainMode mode);

	DataBuffer<CertificateEntry> BuildChain(CertificateChain chain);

	Signature Verify(Certificate certificate, IEnumerable<SignatureScheme> schemes, DataBuffer<byte> data, ReadPhase phase);

	Optional<CertificateChain> GetChains(DataBuffer<CertificateEntry> entries);

	bool IsTrusted(Certificate certificate, DataBuffer<byte> data, SignatureScheme scheme, DataBuffer<byte> signature, ReadPhase phase);

	Optional<CertificateChain> FindChains(DataBuffer<DistinguishedName> issuers);

	Optional<CertificateChain> MergeChains(DataBuffer<CertificateChain> chains, DataBuffer<SignatureScheme> schemes, DataBuffer<SignatureScheme> certificateSchemes);

	ErrorCode3 Export(CertificateChain chain, ServerNameExtension serverName);

	bool IsRevoked(SignatureScheme scheme);

	bool Contains(CertificateChain chain, SignatureScheme scheme);
}

internal interface CertificateHandlerBase : ICertificateHandler, IDisposable
{
	DataBuffer<DistinguishedName> GetDistinguishedNames(ServerNameExtension serverName);
}
