using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Rules defining which extensions can be included in which handshake message.
/// </summary>
internal class ExtensionRules
{
	/// <summary>
	/// Set of the valid extensions for <see cref="MessageHeader.MessageType"/> of the header of the handshake message.
	/// </summary>
	private static readonly Dictionary<AlertDescription2, List<ExtensionType>> allowedExtensions = new Dictionary<AlertDescription2, List<ExtensionType>>()
	{
		{ AlertDescription2.ClientHello, new List<ExtensionType>()
		{
			ExtensionType.ServerName, ExtensionType.MaxFragmentLength, ExtensionType.StatusRequest,
			ExtensionType.SupportedGroups, ExtensionType.SignatureAlgorithms, ExtensionType.UseSrtp,
			ExtensionType.Heartbeat, ExtensionType.ApplicationLayerProtocolNegotiation, ExtensionType.SignedCertificateTimestamp,
			ExtensionType.ClientCertificateType, ExtensionType.ServerCertificateType, ExtensionType.Padding,
			ExtensionType.KeyShare, ExtensionType.PreSharedKey, ExtensionType.PskExchangeModes,
			ExtensionType.EarlyData, ExtensionType.Cookie, ExtensionType.SupportedVersions,
			ExtensionType.CertificateAuthorities, ExtensionType.PostHandshakeAuthentication, ExtensionType.SignatureAlgorithmsCert
		} },

		{ AlertDescription2.ServerHello, new List<ExtensionType>()
		{
			ExtensionType.KeyShare, ExtensionType.PreSharedKey, ExtensionType.SupportedVersions,
			ExtensionType.Cookie, ExtensionType.ApplicationLayerProtocolNegotiation
		} },

		{ AlertDescription2.EncryptedExtensions, new List<ExtensionType>()
		{
			ExtensionType.ServerName, ExtensionType.MaxFragmentLength, ExtensionType.SupportedGroups,
			ExtensionType.UseSrtp, ExtensionType.Heartbeat, ExtensionType.ApplicationLayerProtocolNegotiation,
			ExtensionType.ClientCertificateType, ExtensionType.ServerCertificateType, ExtensionType.EarlyData
		} },

		{ AlertDescription2.CertificateRequest, new List<ExtensionType>()
		{
			ExtensionType.StatusRequest, ExtensionType.SignatureAlgorithms, ExtensionType.SignedCertificateTimestamp,
			ExtensionType.CertificateAuthorities, ExtensionType.OidFilters, ExtensionType.SignatureAlgorithmsCert
		} },

		{ AlertDescription2.Certificate, new List<ExtensionType>()
		{
			ExtensionType.StatusRequest, ExtensionType.SignedCertificateTimestamp
		} },

		{ AlertDescription2.CertificateVerify, new List<ExtensionType>() },
		{ AlertDescription2.Finished, new List<ExtensionType>() },
		{ AlertDescription2.EndOfEarlyData, new List<ExtensionType>() },
		{ AlertDescription2.NewSessionTicket, new List<ExtensionType>() { ExtensionType.EarlyData } },
		{ AlertDescription2.KeyUpdate, new List<ExtensionType>() }
	};

	/// <summary>
	/// Determines whether <see cref="ExtensionType"/> is valid extension for <paramref name="messageType"/>.
	/// </summary>
	/// <param name="messageType">Type of the message.</param>
	/// <param name="extType">Extension type.</param>
	/// <returns>
	/// <c>true</c> if the extension is unknown or allowed for the message type; otherwise, <c>false</c>.
	/// </returns>
	public bool IsExtensionAllowed(AlertDescription2 messageType, ExtensionType extType)
	{
		// Extension types outside the enum pass every message type, so codes this table does not
		// know are accepted instead of rejected.
		if (IsUnknownExtension(extType))
			return true;

		// The indexer throws KeyNotFoundException for a message type that has no entry in the
		// table, so every message type checked here needs a row, even if its list is empty.
		return allowedExtensions[messageType].Contains(extType);
	}

	/// <summary>
	/// Enum.IsDefined is evaluated against the numeric value, so any cast code without a named
	/// member counts as unknown.
	/// </summary>
	private static bool IsUnknownExtension(ExtensionType extType)
	{
		return !Enum.IsDefined(typeof(ExtensionType), extType);
	}

	/// <summary>
	/// Determines if the extension with type <paramref name="extType" /> is the valid extension for the message defined by <paramref name="header" />.
	/// </summary>
	/// <param name="header">Message header.</param>
	/// <param name="extType">Type of the extensions.</param>
	/// <returns>
	/// <c>true</c>, if the extension is valid for the handshake message defined in the header; otherwise <c>false</c>.
	/// </returns>
	public bool IsExtensionAllowedFor(MessageHeader header, ExtensionType extType)
	{
		// Only the message type of the header takes part in the decision; its length and other
		// fields are ignored.
		return IsExtensionAllowed(header.MessageType, extType);
	}
}
