/*
 * Writes the ClientHelloMessage3 body after the base class has written the header, in the same
 * field order the deserializer reads.
 */
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Serializes handshake message <see cref="ClientHelloMessage3"/>.
/// </summary>
internal class ClientHelloSerializer : MessageSerializerBase<ClientHelloMessage3>
{
	#region methods

	#region protected

	protected override void WriteBody(PacketWriter writer, ClientHelloMessage3 message)
	{
		writer.mtr(message.oam);
		writer.mtr(message.oan);
		// Each buffer is preceded by its vfw narrowed to a byte or ushort; the cast keeps only the
		// low bits, so vfw must fit.
		writer.mto((byte)message.oao.vfw);
		PacketWriterExtensions.WriteBuffer(writer, message.oao);
		writer.mtq((ushort)message.oap.vfw);
		PacketWriterExtensions.WriteBuffer(writer, message.oap);
		// WriteExtensions writes Count() as a ushort, then each extension's own Write output.
		WriteExtensions(writer, message);
	}

	#endregion

	#endregion
}
