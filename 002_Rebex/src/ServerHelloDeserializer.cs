/*
 * Parses a ServerHelloMessage body in wire order, then, unless GetSupportedVersions reports sxz,
 * checks every extension again against the rules for the header's message type.
 */
using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Deserializes handshake message <see cref="ServerHelloMessage"/>.
/// </summary>
internal class ServerHelloDeserializer : MessageDeserializerBase<ServerHelloMessage>
{
	#region constructor

	public ServerHelloDeserializer(ExtensionRules extensionMessagesRules, IPacketCodec bigEndianReaderPool) : base(extensionMessagesRules, bigEndianReaderPool)
	{
	}

	#endregion

	#region methods

	#region protected

	protected override ServerHelloMessage ParseMessage(IBufferedReader rawData, MessageHeader header)
	{
		var version = (ProtocolVersion)rawData.vvc();
		// random is a fixed 32 bytes, unlike the length-prefixed session id read next.
		byte[] random = rawData.vut(32);

		var sessionLength = rawData.vus();
		var sessionId = rawData.vuu(sessionLength);

		var cipherSuite = rawData.vvc();
		var compressionMethod = rawData.vus();

		var serverHello = new ServerHelloMessage(header, version, random, sessionId, compressionMethod, cipherSuite, this.ReadExtensions(rawData, header));

		// With sxz set, the loop below is skipped and the message is returned as parsed;
		// ReadExtensions has already checked types unless the header's type is BadRecordMac.
		if (serverHello.GetSupportedVersions().sxz)
			return serverHello;

		var extensions = serverHello.Extensions;

		using (var enumerator = extensions.myh())
		{
			while (enumerator.MoveNext())
			{
				var extType = enumerator.Current.Type;

				// Unknown extension types pass, since IsExtensionAllowed returns true for any
				// value not defined in ExtensionType.
				if (ExtensionRules.IsExtensionAllowedFor(header, extType) == false)
					throw new TlsIllegalParameterException(StringFormatter.Format(UnexpectedExtensionMessage, extType));
			}
		}

		return serverHello;
	}

	#endregion

	#endregion
}
