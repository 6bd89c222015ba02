/*
 * Writes a ServerHelloMessage body field by field after the base-class header, then its
 * extensions.
 */
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Serializes handshake message <see cref="ServerHelloMessage"/>.
/// </summary>
internal class ServerHelloSerializer : MessageSerializerBase<ServerHelloMessage>
{
	#region methods

	#region protected

	protected override void WriteBody(PacketWriter writer, ServerHelloMessage message)
	{
		writer.mtq((ushort)message.asv);
		PacketWriterExtensions.WriteBuffer(writer, message.asw);
		// asx is preceded by its vfw cast to one byte, so vfw must fit in a byte.
		writer.mto((byte)message.asx.vfw);
		PacketWriterExtensions.WriteBuffer(writer, message.asx);
		// asy goes through mtq and asz through mto, the calls used above for the ushort and byte
		// values.
		writer.mtq(message.asy);
		writer.mto(message.asz);
		WriteExtensions(writer, message);
	}

	#endregion

	#endregion
}
