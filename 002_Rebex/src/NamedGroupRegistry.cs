/*
 * Maps named key-exchange groups to their key descriptors (four ECDH curves and five finite-field
 * Diffie-Hellman sizes) and filters lists of groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

internal static class NamedGroupRegistry
{
	public const string NamedGroupNotSupportedMessage = "Named group is not supported ('{0}').";

	/// <summary>
	/// Keyed by group id, each entry names the algorithm together with either a curve name or a DH
	/// size.
	/// </summary>
	private static readonly Dictionary<ExtensionKind, AsymmetricKeyDescriptor2> KexAlgorithmSpecs =
		new Dictionary<ExtensionKind, AsymmetricKeyDescriptor2>
		{
			{ExtensionKind.ECDH_P256, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.ECDH, new NamedCurve("secp256r1"))},
			{ExtensionKind.ECDH_P384, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.ECDH, new NamedCurve("secp384r1"))},
			{ExtensionKind.ECDH_P521, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.ECDH, new NamedCurve("secp521r1"))},
			{ExtensionKind.ECDH_Curve25519, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.ECDH, new NamedCurve("curve25519"))},
			{ExtensionKind.DH_2048_MODP, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.DiffieHellman, new DhParameters(2048))},
			{ExtensionKind.DH_3072_MODP, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.DiffieHellman, new DhParameters(3072))},
			{ExtensionKind.DH_4096_MODP, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.DiffieHellman, new DhParameters(4096))},
			{ExtensionKind.DH_6144_MODP, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.DiffieHellman, new DhParameters(6144))},
			{ExtensionKind.DH_8192_MODP, new AsymmetricKeyDescriptor2(AsymmetricKeyAlgorithmId.DiffieHellman, new DhParameters(8192))},
		};

	/// <summary>
	/// An unknown group raises NotSupportedException, with the group's description formatted into
	/// NamedGroupNotSupportedMessage.
	/// </summary>
	public static AsymmetricKeyDescriptor2 GetGroupInfo(this ExtensionKind row)
	{
		if (KexAlgorithmSpecs.ContainsKey(row))
			return KexAlgorithmSpecs[row];

		throw new NotSupportedException(StringFormatter.Format(NamedGroupNotSupportedMessage, new object[] { TlsValueHelpers.GetKeyExchangeDescription(row) }));
	}

	/// <summary>
	/// Drops every group whose value shares any bit with RenegotiationInfo, and the rest keep their
	/// original order. Because this is not an iterator method, the null check fires at the call,
	/// while the filter itself runs lazily during enumeration.
	/// </summary>
	public static IEnumerable<ExtensionKind> WhereSupported(this IEnumerable<ExtensionKind> namedGroups)
	{
		if (namedGroups == null)
			throw new ArgumentNullException("namedGroups");

		return namedGroups.Where(row => (row & ExtensionKind.RenegotiationInfo) == 0);
	}
}
