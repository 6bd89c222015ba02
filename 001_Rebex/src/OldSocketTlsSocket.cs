/*
 * Holds connection plumbing and turns provider settings into the lists a TLS 1.3 handshake
 * advertises. TlsChannelContext bundles the lower-layer channel, endpoint, TLS socket and
 * data-flow factory. The capability extensions read enabled versions, groups and signature schemes
 * from a Provider. They walk fixed preference tables and keep each entry that passes both the
 * enabled-flag mask and a runtime support check. Filtering goes through FilterOrThrow, which fails
 * the handshake when nothing is left, while GetProtocolVersions lists the enabled versions newest
 * first.
 */
using System;
using System.Collections.Generic;

using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// The properties have private setters and are assigned only in the constructor, so each instance
/// keeps the four objects it was given.
/// </summary>
internal class TlsChannelContext
{
	/// <summary>
	/// Initializes new instance of the TlsChannelContext class using provided lower-layer channel,
	/// socket, old TLS socket and entry nodes factory.
	/// </summary>
	/// <param name="lowerLayerChannel">The lower layer channel.</param>
	/// <param name="socket">The socket.</param>
	/// <param name="oldTlsSocket">The old TLS socket.</param>
	/// <param name="entryNodesFactory">The entry nodes factory.</param>
	public TlsChannelContext(
		ChannelBase lowerLayerChannel, Endpoint socket,
		TlsSocket oldTlsSocket, IDataFlowFactory entryNodesFactory)
	{
		// The arguments are checked in declaration order, so when several are null the exception
		// names the first one.
		if (lowerLayerChannel == null)
			throw new ArgumentNullException("lowerLayerChannel");
		if (socket == null)
			throw new ArgumentNullException("socket");
		if (oldTlsSocket == null)
			throw new ArgumentNullException("oldTlsSocket");
		if (entryNodesFactory == null)
			throw new ArgumentNullException("entryNodesFactory");

		this.LowerLayerChannel = lowerLayerChannel;
		this.Socket = socket;
		this.OldTlsSocket = oldTlsSocket;
		this.EntryNodesFactory = entryNodesFactory;
	}

	public ChannelBase LowerLayerChannel { get; private set; }
	public Endpoint Socket { get; private set; }
	public TlsSocket OldTlsSocket { get; private set; }
	public IDataFlowFactory EntryNodesFactory { get; private set; }
}

internal static class ConnectionEndExtensions
{
	/// <summary>
	/// Maps None to AlertLevel.None, Server to Send and Client to Receive; any other value throws
	/// ArgumentOutOfRangeException with the value's text.
	/// </summary>
	public static AlertLevel ToConnectionEndKind(this TlsConnectionEnd tlsConnectionEnd)
	{
		switch (tlsConnectionEnd)
		{
			case TlsConnectionEnd.None: return AlertLevel.None;
			case TlsConnectionEnd.Server: return AlertLevel.Send;
			case TlsConnectionEnd.Client: return AlertLevel.Receive;
			default: throw new ArgumentOutOfRangeException("tlsConnectionEnd", tlsConnectionEnd.ToString());
		}
	}
}

internal static class TlsCapabilityExtensions
{
	public static bool SupportsVersion(this Provider tlsParameters, TlsVersion tlsVersion)
	{
		// True when the enabled-version flags share at least one bit with the requested value, so
		// a combined flag such as Any asks whether any of its versions is enabled.
		return (tlsParameters.GetEnabledTlsVersions() & tlsVersion) != TlsVersion.None;
	}

	/// <summary>
	/// Groups with no case here, such as x448 from PreferredGroups, map to None and so never pass
	/// the enabled-flag test in GetSupportedGroups.
	/// </summary>
	private static NamedGroupFlags GetNamedGroupFlag(NamedGroup namedGroup)
	{
		switch (namedGroup)
		{
			case NamedGroup.x25519: return NamedGroupFlags.x25519;
			case NamedGroup.secp256r1: return NamedGroupFlags.secp256r1;
			case NamedGroup.secp384r1: return NamedGroupFlags.secp384r1;
			case NamedGroup.secp521r1: return NamedGroupFlags.secp521r1;
			case NamedGroup.ffdhe2048: return NamedGroupFlags.ffdhe2048;
			case NamedGroup.ffdhe3072: return NamedGroupFlags.ffdhe3072;
			case NamedGroup.ffdhe4096: return NamedGroupFlags.ffdhe4096;
			case NamedGroup.ffdhe6144: return NamedGroupFlags.ffdhe6144;
			case NamedGroup.ffdhe8192: return NamedGroupFlags.ffdhe8192;
			default: return NamedGroupFlags.None;
		}
	}

	/// <summary>
	/// Schemes with no case here, such as ed448 from PreferredSignatureSchemes, map to None and so
	/// are never returned by GetSignatureAlgorithms.
	/// </summary>
	private static SignatureSchemeFlags GetSignatureSchemeFlag(SignatureScheme signatureScheme)
	{
		switch (signatureScheme)
		{
			case SignatureScheme.rsa_pkcs1_sha1: return SignatureSchemeFlags.rsa_pkcs1_sha1;
			case SignatureScheme.ecdsa_sha1: return SignatureSchemeFlags.ecdsa_sha1;
			case SignatureScheme.rsa_pkcs1_sha256: return SignatureSchemeFlags.rsa_pkcs1_sha256;
			case SignatureScheme.ecdsa_secp256r1_sha256: return SignatureSchemeFlags.ecdsa_secp256r1_sha256;
			case SignatureScheme.rsa_pkcs1_sha384: return SignatureSchemeFlags.rsa_pkcs1_sha384;
			case SignatureScheme.ecdsa_secp384r1_sha384: return SignatureSchemeFlags.ecdsa_secp384r1_sha384;
			case SignatureScheme.rsa_pkcs1_sha512: return SignatureSchemeFlags.rsa_pkcs1_sha512;
			case SignatureScheme.ecdsa_secp521r1_sha512: return SignatureSchemeFlags.ecdsa_secp521r1_sha512;
			case SignatureScheme.rsa_pss_rsae_sha256: return SignatureSchemeFlags.rsa_pss_rsae_sha256;
			case SignatureScheme.rsa_pss_rsae_sha384: return SignatureSchemeFlags.rsa_pss_rsae_sha384;
			case SignatureScheme.rsa_pss_rsae_sha512: return SignatureSchemeFlags.rsa_pss_rsae_sha512;
			case SignatureScheme.ed25519: return SignatureSchemeFlags.ed25519;
			case SignatureScheme.rsa_pss_pss_sha256: return SignatureSchemeFlags.rsa_pss_pss_sha256;
			case SignatureScheme.rsa_pss_pss_sha384: return SignatureSchemeFlags.rsa_pss_pss_sha384;
			case SignatureScheme.rsa_pss_pss_sha512: return SignatureSchemeFlags.rsa_pss_pss_sha512;
			default: return SignatureSchemeFlags.None;
		}
	}

	/// <summary>
	/// Gets the supported <see cref="NamedGroup"/> values in order of preference.
	/// </summary>
	/// <param name="tlsParameters">Parameters of the TLS1.3 connection.</param>
	/// <returns>Array of supported <see cref="NamedGroup"/>.</returns>
	public static NamedGroup[] GetSupportedGroups(this Provider tlsParameters)
	{
		var enabledGroups = tlsParameters.EnabledGroups;

		// Unless the global switch allows finite-field groups, all five ffdhe flags are cleared
		// from the mask, leaving only elliptic-curve groups able to pass.
		if (!ExtensionFlags2.EnableFfdhe)
			enabledGroups &= ~(NamedGroupFlags.ffdhe2048 | NamedGroupFlags.ffdhe3072 | NamedGroupFlags.ffdhe4096 | NamedGroupFlags.ffdhe6144 | NamedGroupFlags.ffdhe8192);

		// Each curve is also checked for actual TLS 1.3 support, so a group can be enabled in
		// settings yet still be filtered out.
		bool x25519Enabled = tlsParameters.IsCurveSupported(BrainpoolCurve.Curve25519, TlsProtocol.TLS13);
		bool secp256r1Enabled = tlsParameters.IsCurveSupported(BrainpoolCurve.NistP256, TlsProtocol.TLS13);
		bool secp384r1Enabled = tlsParameters.IsCurveSupported(BrainpoolCurve.NistP384, TlsProtocol.TLS13);
		bool secp521r1Enabled = tlsParameters.IsCurveSupported(BrainpoolCurve.NistP521, TlsProtocol.TLS13);

		// The message is chosen before filtering. If at least one curve is supported, an empty
		// result means the settings disabled every usable group. If none is supported, the message
		// points to the missing plugin.
		string errorMessage = (x25519Enabled || secp256r1Enabled || secp384r1Enabled || secp521r1Enabled)
			? "All usable elliptic curves have been disabled."
			: "TLS 1.3 requires elliptic curve cryptography, which needs a plugin on this platform. See https://www.rebex.net/kb/elliptic-curve-plugins/ for more information.";

		// PreferredGroups is walked in order, so the result keeps its preference order. Example:
		// with x25519 unsupported, secp256r1 and ffdhe2048 enabled and ffdhe allowed, the result
		// is secp256r1 followed by ffdhe2048.
		return FilterOrThrow(PreferredGroups, namedGroup =>
		{
			if ((GetNamedGroupFlag(namedGroup) & enabledGroups) == 0)
				return false;

			switch (namedGroup)
			{
				case NamedGroup.x25519: return x25519Enabled;
				case NamedGroup.secp256r1: return secp256r1Enabled;
				case NamedGroup.secp384r1: return secp384r1Enabled;
				case NamedGroup.secp521r1: return secp521r1Enabled;
				// Finite-field groups need only their enabled flag.
				default: return true;
			}
		}, errorMessage);
	}

	/// <summary>
	/// Gets the supported <see cref="SignatureScheme"/> values in order of preference.
	/// </summary>
	/// <param name="tlsParameters">Parameters of the TLS1.3 connection.</param>
	/// <returns>Array of supported <see cref="SignatureScheme"/>.</returns>
	public static SignatureScheme[] GetSignatureAlgorithms(this Provider tlsParameters)
	{
		var requiredFlags = tlsParameters.EnabledSignatureSchemes;

		return FilterOrThrow(PreferredSignatureSchemes, signatureScheme =>
		{
			if ((GetSignatureSchemeFlag(signatureScheme) & requiredFlags) == 0)
				return false;

			// ECDSA schemes also need the provider to support ECDSA keys for the given curve
			// identifier. ed25519 and the rsa_pss_pss schemes are always rejected here, while the
			// remaining RSA schemes need only their flag.
			switch (signatureScheme)
			{
				case SignatureScheme.ecdsa_secp256r1_sha256:
					return tlsParameters.IsKeyAlgorithmSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7");
				case SignatureScheme.ecdsa_secp384r1_sha384:
					return tlsParameters.IsKeyAlgorithmSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34");
				case SignatureScheme.ecdsa_secp521r1_sha512:
					return tlsParameters.IsKeyAlgorithmSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35");
				case SignatureScheme.ed25519:
				case SignatureScheme.rsa_pss_pss_sha256:
				case SignatureScheme.rsa_pss_pss_sha384:
				case SignatureScheme.rsa_pss_pss_sha512:
					return false;
				default:
					return true;
			}
		}, "All usable signature algorithms have been disabled.");
	}

	/// <summary>
	/// Applies the predicate to each item in input order and returns the matches as a new array. An
	/// empty result throws a fatal TlsException with a HandshakeFailure alert and the supplied
	/// message.
	/// </summary>
	private static T[] FilterOrThrow<T>(T[] items, Func<T, bool> predicate, string errorMessage)
	{
		var result = new List<T>();

		foreach (var item in items)
		{
			if (predicate(item))
				result.Add(item);
		}

		if (result.Count == 0)
			throw new TlsException(AlertSeverity.Fatal, AlertDescription.HandshakeFailure, errorMessage, null);

		return result.ToArray();
	}

	/// <summary>
	/// Gets the enabled protocol versions, newest first.
	/// </summary>
	/// <param name="tlsParameters">Parameters of the TLS connection.</param>
	/// <returns>Array of enabled <see cref="ProtocolVersion"/>.</returns>
	public static ProtocolVersion[] GetProtocolVersions(this Provider tlsParameters)
	{
		// Versions are tested from newest to oldest, so with TLS 1.3 and 1.2 enabled the result is
		// Tls13, Tls12. Other versions are ignored, and the result is an empty array when none of
		// these four is set.
		var enabledVersions = tlsParameters.GetEnabledTlsVersions();
		var protocolVersions = new List<ProtocolVersion>();

		if ((enabledVersions & TlsVersion.TLS13) != 0) protocolVersions.Add(ProtocolVersion.Tls13);
		if ((enabledVersions & TlsVersion.TLS12) != 0) protocolVersions.Add(ProtocolVersion.Tls12);
		if ((enabledVersions & TlsVersion.TLS11) != 0) protocolVersions.Add(ProtocolVersion.Tls11);
		if ((enabledVersions & TlsVersion.TLS10) != 0) protocolVersions.Add(ProtocolVersion.Tls10);

		return protocolVersions.ToArray();
	}

	/// <summary>
	/// Most preferred first; GetSupportedGroups keeps this order in its result.
	/// </summary>
	private static readonly NamedGroup[] PreferredGroups = new NamedGroup[]
	{
		NamedGroup.x25519,
		NamedGroup.secp256r1,
		NamedGroup.secp384r1,
		NamedGroup.secp521r1,
		NamedGroup.x448,
		NamedGroup.ffdhe2048,
		NamedGroup.ffdhe3072,
		NamedGroup.ffdhe4096,
		NamedGroup.ffdhe6144,
		NamedGroup.ffdhe8192,
	};

	/// <summary>
	/// Preference order for signature schemes, with ECDSA and RSA-PSS first and the SHA-1 schemes
	/// last; GetSignatureAlgorithms keeps this order.
	/// </summary>
	private static readonly SignatureScheme[] PreferredSignatureSchemes = new SignatureScheme[]
	{
		SignatureScheme.ecdsa_secp256r1_sha256,
		SignatureScheme.ecdsa_secp384r1_sha384,
		SignatureScheme.ecdsa_secp521r1_sha512,
		SignatureScheme.rsa_pss_rsae_sha256,
		SignatureScheme.rsa_pss_rsae_sha384,
		SignatureScheme.rsa_pss_rsae_sha512,
		SignatureScheme.rsa_pss_pss_sha256,
		SignatureScheme.rsa_pss_pss_sha384,
		SignatureScheme.rsa_pss_pss_sha512,
		SignatureScheme.ed25519,
		SignatureScheme.ed448,
		SignatureScheme.rsa_pkcs1_sha256,
		SignatureScheme.rsa_pkcs1_sha384,
		SignatureScheme.rsa_pkcs1_sha512,
		SignatureScheme.ecdsa_sha1,
		SignatureScheme.rsa_pkcs1_sha1,
	};
}
