/*
 * Supplies the client side of certificate handling from the TLS parameters: asking the configured
 * handler for a client chain, choosing one chain by signature algorithm, validating a server chain
 * and listing acceptable authorities. Chain choice first narrows to chains whose leaf supports a
 * scheme that is both allowed for certificates and supported locally. It then prefers, in order, a
 * chain whose every link is signed with an accepted scheme, then one whose leaf alone is, then one
 * whose leaf has a known non-SHA-1 signature.
 */
using System;
using System.Linq;
using Rebex.Security.Certificates;

internal class ClientCertificateSelector : CertificateSelectorBase
{
	private readonly SecureSocket socket;
	private readonly TlsParameters parameters;

	public ClientCertificateSelector(SecureSocket socket, TlsParameters parameters)
	{
		if ((socket == null ? false : true) == false) throw new ArgumentNullException(nameof(socket));
		if ((parameters == null ? false : true) == false) throw new ArgumentNullException(nameof(parameters));
		this.socket = socket;
		this.parameters = parameters;
	}

	public override Optional<CertificateChain> BuildClientChain(DataBuffer<DistinguishedName> acceptableAuthorities)
	{
		CertificateChain chain = (this.parameters.ClientCertificateRequestHandler.RequestCertificate(this.socket, acceptableAuthorities.CopyToArray()));
		// A chain without a leaf certificate is treated the same as a null answer from the
		// handler.
		if (chain != null && (chain.LeafCertificate != null))
		{
			return (Optional<CertificateChain>)(chain);
		}

		else
		{
			return Optional<CertificateChain>.None;
		}
	}

	public override DataBuffer<CertificateEntry> SelectChainCertificates(CertificateChain chain) => SelectChainCertificates(chain, parameters.CertificateChainOptions);

	public override Optional<CertificateChain> BuildChainWithSignatureFilter(DataBuffer<CertificateChain> chains, DataBuffer<SignatureScheme> signatureSchemes, DataBuffer<SignatureScheme> allowedCertificates)
	{
		SignatureScheme[] allowedIssuers = TlsAlgorithmExtensions.GetSupportedSignatureAlgorithms(this.parameters);
		// Accepted schemes are the locally supported ones that also appear in signatureSchemes;
		// Intersect keeps the local order.
		DataBuffer<SignatureScheme> acceptedSchemes = ArrayExtensions2.AsSegment(allowedIssuers.Intersect(signatureSchemes).ToArray());
		// Every chain is registered, including ones the filter below drops.
		this.parameters.RegisterCandidateChains((DataBuffer<CertificateChain>)chains.CopyToArray());
		CertificateChain[] candidates = chains.Where((chain) => chain != null && chain.LeafCertificate != null && GetSupportedSignatureAlgorithms(chain.LeafCertificate, false).Intersect(allowedCertificates).Intersect(allowedIssuers).Any()).ToArray();
		if (candidates.Length == 0) return Optional<CertificateChain>.None;
		foreach (CertificateChain candidate in candidates)
		{
			bool allAccepted = true;
			// The loop stops at the first certificate whose signature is not accepted.
			for (int index = 0; allAccepted && index < candidate.Count; index++)
			{
				if (IsSignatureAccepted(candidate, index, acceptedSchemes) == false)
				{
					allAccepted = false;
				}
			}

			if (allAccepted == true)
			{
				return (Optional<CertificateChain>)candidate;
			}
		}

		foreach (CertificateChain candidate in candidates)
		{
			if (IsSignatureAccepted(candidate, 0, acceptedSchemes) == true)
			{
				return (Optional<CertificateChain>)candidate;
			}
		}

		// Last pass: the leaf's scheme is derived with the next entry as issuer, or none for a
		// one-entry chain, and the chain is taken if that scheme is known and not SHA-1.
		foreach (CertificateChain candidate in candidates)
		{
			Certificate issuer = (candidate.Count > 1) ? candidate[1] : null;
			SignatureScheme scheme = GetSignatureAlgorithm(candidate[0], issuer);
			if (scheme != SignatureScheme.None && IsSha1Signature(scheme) == false)
			{
				return (Optional<CertificateChain>)candidate;
			}
		}

		return Optional<CertificateChain>.None;
	}

	private static bool IsSignatureAccepted(CertificateChain chain, int index, DataBuffer<SignatureScheme> acceptedSchemes)
	{
		Certificate certificate = chain[index];
		// A self-signed certificate passes without any scheme check.
		if (certificate.IsSelfSigned == true) return true;
		index++;
		// The issuer is the next entry, so index 2 of a three-entry chain is checked with a null
		// issuer.
		Certificate issuer = (index < chain.Count) ? chain[index] : null;
		SignatureScheme target = GetSignatureAlgorithm(certificate, issuer);
		if (target != SignatureScheme.None) return acceptedSchemes.Any((scheme) => scheme == target);
		return false;
	}

	public override ErrorCode3 ValidateChain(CertificateChain chain, ServerNameExtension serverName)
	{
		ThrowIfDisposed();
		// The host name is passed only when the extension is valid; otherwise the validator gets
		// null.
		var hostName = (serverName.IsValid) ? (string)serverName : null;
		return parameters.CertificateValidator.Validate(socket, hostName, chain);
	}

	public override DataBuffer<DistinguishedName> GetAcceptableAuthorities(ServerNameExtension serverName)
	{
		ThrowIfDisposed();
		var authorities = parameters.AcceptableAuthorities;
		// A null setting becomes an empty list instead of null.
		return (DataBuffer<DistinguishedName>)(authorities != null ? authorities : new DistinguishedName[0]);
	}
}
