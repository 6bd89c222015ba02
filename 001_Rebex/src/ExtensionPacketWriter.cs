using System;

/// <summary>
/// Writes the ALPN extension in the two forms used: the client's list in ClientHello and the
/// server's choice in ServerHello.
/// </summary>
internal static class ExtensionPacketWriter
{
	/// <summary>
	/// Writes Application Layer Protocol Negotiation list of a client to the packet stream.
	/// </summary>
	/// <param name="packetStream">Instance of the <see cref="BigEndianWriter"/>.</param>
	/// <param name="protocols">List of the protocol names.</param>
	public static void WriteApplicationProtocols(BigEndianWriter packetStream, Segment<string> protocols)
	{
		if (packetStream == null)
			throw new ArgumentNullException("packetStream");

		new AppLayerProtocolNegotiationExtension(protocols, HandshakeType.ClientHello).ToExtension().WriteTo(packetStream);
	}

	/// <summary>
	/// Writes Application Layer Protocol Negotiation value of a server to the packet stream.
	/// </summary>
	/// <param name="packetStream">Instance of the <see cref="BigEndianWriter"/>.</param>
	/// <param name="alpn">The ALPN value.</param>
	public static void WriteServerName(BigEndianWriter packetStream, string alpn)
	{
		// Only the stream is checked here; handling of the value is left to the extension
		// constructor.
		if (packetStream == null)
			throw new ArgumentNullException("packetStream");

		new AppLayerProtocolNegotiationExtension(alpn, HandshakeType.ServerHello).ToExtension().WriteTo(packetStream);
	}
}
