using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rebex.Security.Certificates;

/// <summary>
/// The certificate handling a TLS 1.3 connection uses when none is configured: no chain of its
/// own for a client, the platform's chain validation for the peer's chain, and the CertificateVerify
/// signatures of RFC 8446 4.4.3 made and checked with the leaf certificate's key.
/// </summary>
internal class SettingsStore : CertificateService
{
	private const string ServerContext = "TLS 1.3, server CertificateVerify";
	private const string ClientContext = "TLS 1.3, client CertificateVerify";

	private const string OidRsa = "1.2.840.113549.1.1.1";
	private const string OidRsaPss = "1.2.840.113549.1.1.10";
	private const string OidEc = "1.2.840.10045.2.1";
	private const string OidEd25519 = "1.3.101.112";
	private const string OidEd448 = "1.3.101.113";

	private bool disposed;

	public virtual Segment<CertificateEntry> GetCertificateEntries(CertificateChain chain) => GetCertificateEntries(chain, CertificateChainMode.WithoutRoot);

	/// <summary>The first chain whose leaf key can sign under one of the peer's schemes.</summary>
	public virtual Optional<CertificateChain> SelectChain(Segment<CertificateChain> chains, Segment<SignatureScheme> signatureSchemes, Segment<SignatureScheme> certificateSignatureSchemes)
	{
		ThrowIfDisposed();
		foreach (CertificateChain chain in chains)
		{
			if (chain != null && chain.LeafCertificate != null && GetSupportedSignatureSchemes(chain.LeafCertificate, false).Intersect(signatureSchemes).Any())
				return chain;
		}
		return Optional<CertificateChain>.None;
	}

	/// <summary>No chain: without configured certificates a client answers a request with an empty Certificate message.</summary>
	public virtual Optional<CertificateChain> SelectByAuthorities(Segment<DistinguishedName> authorities)
	{
		ThrowIfDisposed();
		return Optional<CertificateChain>.None;
	}

	public virtual SignatureParameters2 CreateSignature(Certificate certificate, IEnumerable<SignatureScheme> signatureSchemes, TranscriptHash transcriptHash, AlertLevel role)
	{
		ThrowIfDisposed();
		SignatureScheme[] usable = GetSupportedSignatureSchemes(certificate, false);
		foreach (SignatureScheme scheme in signatureSchemes)
		{
			if (usable.Contains(scheme) && IsSignatureSchemeSupported(scheme))
				return new SignatureParameters2(Sign(certificate, scheme, GetSignedContent(transcriptHash.HashBytes, role)), scheme);
		}
		throw new CryptographicException("The certificate's key cannot sign with any of the offered signature schemes.");
	}

	/// <summary>
	/// The schemes TLS 1.3 allows in CertificateVerify: RSASSA-PSS, ECDSA with the curve's hash and
	/// EdDSA; never PKCS #1 v1.5 or SHA-1 (RFC 8446 4.4.3).
	/// </summary>
	public virtual bool IsSignatureSchemeSupported(SignatureScheme signatureScheme)
	{
		switch (signatureScheme)
		{
			case SignatureScheme.rsa_pss_rsae_sha256:
			case SignatureScheme.rsa_pss_rsae_sha384:
			case SignatureScheme.rsa_pss_rsae_sha512:
			case SignatureScheme.rsa_pss_pss_sha256:
			case SignatureScheme.rsa_pss_pss_sha384:
			case SignatureScheme.rsa_pss_pss_sha512:
			case SignatureScheme.ecdsa_secp256r1_sha256:
			case SignatureScheme.ecdsa_secp384r1_sha384:
			case SignatureScheme.ecdsa_secp521r1_sha512:
			case SignatureScheme.ed25519:
				return true;
			default:
				return false;
		}
	}

	/// <summary>The X.509 entries in the order received; none when there is none or one does not parse.</summary>
	public virtual Optional<CertificateChain> BuildCertificateChain(Segment<CertificateEntry> entries)
	{
		ThrowIfDisposed();
		var certificates = new List<Certificate>();
		foreach (CertificateEntry entry in entries)
		{
			if (entry.CertificateType != CertificateType.X509)
				return Optional<CertificateChain>.None;
			try
			{
				certificates.Add(new Certificate(entry.CertificateData.ToArray()));
			}
			catch (CertificateException)
			{
				return Optional<CertificateChain>.None;
			}
		}
		if (certificates.Count == 0)
			return Optional<CertificateChain>.None;
		return new CertificateChain(certificates.ToArray());
	}

	public virtual bool IsSignatureSchemeCompatible(CertificateChain chain, SignatureScheme signatureScheme) =>
		chain.LeafCertificate != null && GetSupportedSignatureSchemes(chain.LeafCertificate, false).Contains(signatureScheme);

	/// <summary>
	/// Builds the chain from the leaf with the other certificates as intermediates, against the
	/// platform's trusted roots, and checks the leaf against the server name when one is given.
	/// </summary>
	public virtual HashAlgorithmType ValidateCertificateChain(CertificateChain chain, ServerName2 serverName)
	{
		ThrowIfDisposed();
		if (chain.LeafCertificate == null)
			return HashAlgorithmType.Incomplete;

		X509Certificate2 leaf = chain.LeafCertificate.ToX509Certificate2();
		using (var x509Chain = new X509Chain())
		{
			x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			for (int i = 1; i < chain.Count; i++)
				x509Chain.ChainPolicy.ExtraStore.Add(chain[i].ToX509Certificate2());

			if (!x509Chain.Build(leaf))
			{
				X509ChainStatusFlags status = x509Chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (flags, s) => flags | s.Status);
				if ((status & X509ChainStatusFlags.Revoked) != 0) return HashAlgorithmType.Revoked;
				if ((status & X509ChainStatusFlags.NotSignatureValid) != 0) return HashAlgorithmType.InvalidSignature;
				if ((status & X509ChainStatusFlags.NotTimeValid) != 0) return HashAlgorithmType.Expired;
				if ((status & X509ChainStatusFlags.NotValidForUsage) != 0) return HashAlgorithmType.InvalidUsage;
				if ((status & X509ChainStatusFlags.PartialChain) != 0) return HashAlgorithmType.Incomplete;
				if ((status & X509ChainStatusFlags.UntrustedRoot) != 0) return HashAlgorithmType.UnknownAuthority;
				return HashAlgorithmType.NotTrusted;
			}
		}

		if (serverName.HasHostName && !leaf.MatchesHostname(serverName.HostName))
			return HashAlgorithmType.NotTrusted;
		return HashAlgorithmType.Success;
	}

	public virtual bool VerifySignature(Certificate certificate, Segment<byte> signature, SignatureScheme signatureScheme, Segment<byte> transcriptHash, AlertLevel role)
	{
		ThrowIfDisposed();
		if (!IsSignatureSchemeSupported(signatureScheme) || !GetSupportedSignatureSchemes(certificate, false).Contains(signatureScheme))
			return false;

		byte[] content = GetSignedContent(transcriptHash, role);
		byte[] value = signature.ToArray();
		X509Certificate2 x509 = certificate.ToX509Certificate2();
		HashAlgorithmName hash = GetHashName(signatureScheme);
		try
		{
			switch (x509.PublicKey.Oid.Value)
			{
				case OidRsa:
				case OidRsaPss:
					using (RSA rsa = x509.GetRSAPublicKey())
						return rsa.VerifyData(content, value, hash, RSASignaturePadding.Pss);
				case OidEc:
					using (ECDsa ecdsa = x509.GetECDsaPublicKey())
						return ecdsa.VerifyData(content, value, hash, DSASignatureFormat.Rfc3279DerSequence);
				case OidEd25519:
					var ed25519 = new Rebex.Security.Cryptography.Ed25519();
					ed25519.ImportPublicKey(x509.PublicKey.EncodedKeyValue.RawData);
					return ed25519.VerifyMessage(content, value);
				default:
					return false;
			}
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	/// <summary>No certificate authorities are named unless a subclass names them.</summary>
	public virtual Segment<DistinguishedName> GetDistinguishedNames(ServerName2 serverName)
	{
		ThrowIfDisposed();
		return Segment<DistinguishedName>.Empty;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing) => disposed = true;

	/// <summary>Throws once the store is disposed.</summary>
	protected void ThrowIfDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().Name);
	}

	/// <summary>
	/// The Certificate message entries of a chain, leaf first: only the leaf, the whole chain, or the
	/// chain without a self-signed root at its end, which the peer must hold already (RFC 8446 4.4.2).
	/// </summary>
	protected Segment<CertificateEntry> GetCertificateEntries(CertificateChain chain, CertificateChainMode mode)
	{
		ThrowIfDisposed();
		int count = chain.Count;
		if (mode == CertificateChainMode.LeafOnly)
			count = Math.Min(count, 1);
		else if (mode == CertificateChainMode.WithoutRoot && count > 1 && chain[count - 1].IsSelfIssued)
			count--;

		var entries = new CertificateEntry[count];
		for (int i = 0; i < count; i++)
			entries[i] = new CertificateEntry(CertificateType.X509, Segment<byte>.Empty, chain[i].GetRawCertData(), Segment<Extension>.Empty);
		return entries;
	}

	/// <summary>
	/// The schemes the certificate's key can sign with: RSASSA-PSS for an RSA key (and PKCS #1 v1.5
	/// when legacy schemes are asked for), the scheme of its curve for an EC key, EdDSA for an
	/// EdDSA key.
	/// </summary>
	internal static SignatureScheme[] GetSupportedSignatureSchemes(Certificate certificate, bool includeLegacy)
	{
		X509Certificate2 x509 = certificate.ToX509Certificate2();
		switch (x509.PublicKey.Oid.Value)
		{
			case OidRsa:
				return includeLegacy
					? new[] { SignatureScheme.rsa_pss_rsae_sha256, SignatureScheme.rsa_pss_rsae_sha384, SignatureScheme.rsa_pss_rsae_sha512, SignatureScheme.rsa_pkcs1_sha256, SignatureScheme.rsa_pkcs1_sha384, SignatureScheme.rsa_pkcs1_sha512, SignatureScheme.rsa_pkcs1_sha1 }
					: new[] { SignatureScheme.rsa_pss_rsae_sha256, SignatureScheme.rsa_pss_rsae_sha384, SignatureScheme.rsa_pss_rsae_sha512 };
			case OidRsaPss:
				return new[] { SignatureScheme.rsa_pss_pss_sha256, SignatureScheme.rsa_pss_pss_sha384, SignatureScheme.rsa_pss_pss_sha512 };
			case OidEc:
				SignatureScheme ecdsa = GetCurveScheme(x509);
				if (ecdsa == SignatureScheme.None)
					return new SignatureScheme[0];
				return includeLegacy ? new[] { ecdsa, SignatureScheme.ecdsa_sha1 } : new[] { ecdsa };
			case OidEd25519:
				return new[] { SignatureScheme.ed25519 };
			case OidEd448:
				return new[] { SignatureScheme.ed448 };
			default:
				return new SignatureScheme[0];
		}
	}

	/// <summary>
	/// The scheme the certificate was signed with, from its signatureAlgorithm; for RSASSA-PSS the
	/// issuer's key tells rsae from pss, and a certificate with no issuer in the chain is taken as
	/// signed by its own key. None when the algorithm has no TLS scheme.
	/// </summary>
	internal static SignatureScheme GetSignatureScheme(Certificate certificate, Certificate issuer)
	{
		X509Certificate2 x509 = certificate.ToX509Certificate2();
		switch (x509.SignatureAlgorithm.Value)
		{
			case "1.2.840.113549.1.1.5": return SignatureScheme.rsa_pkcs1_sha1;
			case "1.2.840.113549.1.1.11": return SignatureScheme.rsa_pkcs1_sha256;
			case "1.2.840.113549.1.1.12": return SignatureScheme.rsa_pkcs1_sha384;
			case "1.2.840.113549.1.1.13": return SignatureScheme.rsa_pkcs1_sha512;
			case "1.2.840.10045.4.1": return SignatureScheme.ecdsa_sha1;
			case "1.2.840.10045.4.3.2": return SignatureScheme.ecdsa_secp256r1_sha256;
			case "1.2.840.10045.4.3.3": return SignatureScheme.ecdsa_secp384r1_sha384;
			case "1.2.840.10045.4.3.4": return SignatureScheme.ecdsa_secp521r1_sha512;
			case OidEd25519: return SignatureScheme.ed25519;
			case OidEd448: return SignatureScheme.ed448;
			case OidRsaPss:
				bool pssKey = (issuer ?? certificate).ToX509Certificate2().PublicKey.Oid.Value == OidRsaPss;
				switch (GetPssHashOid(x509.RawData))
				{
					case "2.16.840.1.101.3.4.2.1": return pssKey ? SignatureScheme.rsa_pss_pss_sha256 : SignatureScheme.rsa_pss_rsae_sha256;
					case "2.16.840.1.101.3.4.2.2": return pssKey ? SignatureScheme.rsa_pss_pss_sha384 : SignatureScheme.rsa_pss_rsae_sha384;
					case "2.16.840.1.101.3.4.2.3": return pssKey ? SignatureScheme.rsa_pss_pss_sha512 : SignatureScheme.rsa_pss_rsae_sha512;
					default: return SignatureScheme.None;
				}
			default:
				return SignatureScheme.None;
		}
	}

	/// <summary>Whether the scheme hashes with SHA-1, which RFC 8446 4.2.3 deprecates.</summary>
	internal static bool IsSha1Signature(SignatureScheme signatureScheme) =>
		signatureScheme == SignatureScheme.rsa_pkcs1_sha1 || signatureScheme == SignatureScheme.ecdsa_sha1;

	/// <summary>64 spaces, the context string of the signing end, a zero byte and the transcript hash (RFC 8446 4.4.3).</summary>
	private static byte[] GetSignedContent(Segment<byte> transcriptHash, AlertLevel role)
	{
		byte[] context = Encoding.ASCII.GetBytes(role == AlertLevel.Server ? ServerContext : ClientContext);
		var content = new byte[64 + context.Length + 1 + transcriptHash.Count];
		for (int i = 0; i < 64; i++)
			content[i] = 0x20;
		Buffer.BlockCopy(context, 0, content, 64, context.Length);
		transcriptHash.CopyTo(new Segment<byte>(content, 64 + context.Length + 1, transcriptHash.Count));
		return content;
	}

	private static byte[] Sign(Certificate certificate, SignatureScheme scheme, byte[] content)
	{
		X509Certificate2 x509 = certificate.ToX509Certificate2();
		HashAlgorithmName hash = GetHashName(scheme);
		switch (x509.PublicKey.Oid.Value)
		{
			case OidRsa:
			case OidRsaPss:
				using (RSA rsa = x509.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no usable private key."))
					return rsa.SignData(content, hash, RSASignaturePadding.Pss);
			case OidEc:
				using (ECDsa ecdsa = x509.GetECDsaPrivateKey() ?? throw new CryptographicException("The certificate has no usable private key."))
					return ecdsa.SignData(content, hash, DSASignatureFormat.Rfc3279DerSequence);
			default:
				throw new CryptographicException("The certificate's key type cannot sign here.");
		}
	}

	private static HashAlgorithmName GetHashName(SignatureScheme scheme)
	{
		switch (scheme)
		{
			case SignatureScheme.rsa_pss_rsae_sha384:
			case SignatureScheme.rsa_pss_pss_sha384:
			case SignatureScheme.ecdsa_secp384r1_sha384:
				return HashAlgorithmName.SHA384;
			case SignatureScheme.rsa_pss_rsae_sha512:
			case SignatureScheme.rsa_pss_pss_sha512:
			case SignatureScheme.ecdsa_secp521r1_sha512:
				return HashAlgorithmName.SHA512;
			default:
				return HashAlgorithmName.SHA256;
		}
	}

	private static SignatureScheme GetCurveScheme(X509Certificate2 x509)
	{
		using (ECDsa ecdsa = x509.GetECDsaPublicKey())
		{
			switch (ecdsa?.ExportParameters(false).Curve.Oid.Value)
			{
				case "1.2.840.10045.3.1.7": return SignatureScheme.ecdsa_secp256r1_sha256;
				case "1.3.132.0.34": return SignatureScheme.ecdsa_secp384r1_sha384;
				case "1.3.132.0.35": return SignatureScheme.ecdsa_secp521r1_sha512;
				default: return SignatureScheme.None;
			}
		}
	}

	/// <summary>
	/// The hash of an RSASSA-PSS certificate signature: the first field, [0] hashAlgorithm, of the
	/// RSASSA-PSS-params in the certificate's signatureAlgorithm (RFC 4055), SHA-1 when absent.
	/// </summary>
	private static string GetPssHashOid(byte[] certificate)
	{
		try
		{
			AsnReader outer = new AsnReader(certificate, AsnEncodingRules.DER).ReadSequence();
			outer.ReadEncodedValue();
			AsnReader algorithm = outer.ReadSequence();
			algorithm.ReadObjectIdentifier();
			if (!algorithm.HasData)
				return "1.3.14.3.2.26";
			AsnReader parameters = algorithm.ReadSequence();
			var hashTag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
			if (!parameters.HasData || !parameters.PeekTag().HasSameClassAndValue(hashTag))
				return "1.3.14.3.2.26";
			return parameters.ReadSequence(hashTag).ReadSequence().ReadObjectIdentifier();
		}
		catch (AsnContentException)
		{
			return null;
		}
	}
}
