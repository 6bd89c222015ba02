using System.Collections.Generic;

/// <summary>
/// TLS extensions.
/// </summary>
internal static class TlsMappingExtensions
{
	/// <summary>
	/// Map from protocol version to Rebex's TLS version.
	/// </summary>
	static readonly Dictionary<ProtocolVersion, Rebex.Net.TlsVersion> versionMap;

	/// <summary>
	/// Map from protocol version to Rebex's TLS protocol.
	/// </summary>
	static readonly Dictionary<ProtocolVersion, Rebex.Net.TlsProtocol> protocolMap;

	/// <summary>
	/// Inits maps.
	/// </summary>
	static TlsMappingExtensions()
	{
		// Only these five values have entries; any other version makes the indexer throw
		// KeyNotFoundException.
		versionMap = new Dictionary<ProtocolVersion, Rebex.Net.TlsVersion> {
			{ ProtocolVersion.None, Rebex.Net.TlsVersion.None },
			{ ProtocolVersion.Ssl30, Rebex.Net.TlsVersion.SSL30 },
			{ ProtocolVersion.Tls10, Rebex.Net.TlsVersion.TLS10 },
			{ ProtocolVersion.Tls11, Rebex.Net.TlsVersion.TLS11 },
			{ ProtocolVersion.Tls12, Rebex.Net.TlsVersion.TLS12 }
		};

		protocolMap = new Dictionary<ProtocolVersion, Rebex.Net.TlsProtocol> {
			{ ProtocolVersion.None, Rebex.Net.TlsProtocol.None },
			{ ProtocolVersion.Ssl30, Rebex.Net.TlsProtocol.SSL30 },
			{ ProtocolVersion.Tls10, Rebex.Net.TlsProtocol.TLS10 },
			{ ProtocolVersion.Tls11, Rebex.Net.TlsProtocol.TLS11 },
			{ ProtocolVersion.Tls12, Rebex.Net.TlsProtocol.TLS12 }
		};
	}

	/// <summary>
	/// Gets Rebex TLS version.
	/// </summary>
	public static Rebex.Net.TlsVersion ToTlsVersion(this ProtocolVersion version) => versionMap[version];

	/// <summary>
	/// Gets Rebex TLS protocol.
	/// </summary>
	public static Rebex.Net.TlsProtocol ToTlsProtocol(this ProtocolVersion version) => protocolMap[version];

	/// <summary>
	/// Normalizes protocol version. Unsupported identifiers with the 0x7F00 bits set map to <see cref="ProtocolVersion.Tls12"/>.
	/// </summary>
	public static ProtocolVersion NormalizeVersion(this ProtocolVersion negotiationId)
	{
		// Supported versions pass through unchanged before any bit test.
		if (TlsValueHelpers.IsSupportedProtocolVersion(negotiationId))
			return negotiationId;

		// Only identifiers with every bit of 0x7F00 set are rewritten, e.g. 0x7F1C maps to
		// Tls12 while 0x0305 is returned as is.
		if (((ushort)negotiationId & 0x7F00) != 0x7F00)
			return negotiationId;

		return ProtocolVersion.Tls12;
	}
}
