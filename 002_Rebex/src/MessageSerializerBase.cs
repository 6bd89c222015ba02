using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Generic message serializer.
/// </summary>
/// <typeparam name="T">Type of the serialized message.</typeparam>
internal abstract class MessageSerializerBase<T> : IMessageSerializer where T : HandshakeMessage2
{
	#region methods

	#region public

	/// <summary>
	/// Serializes the message.
	/// </summary>
	/// <param name="obj">Message to be serialized.</param>
	/// <returns>Serialized message.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="obj" /> is null.</exception>
	/// <exception cref="ArgumentException">Invalid message type.</exception>
	public DataBuffer<byte> Serialize(HandshakeMessage2 obj)
	{
		if (obj == null)
			throw new ArgumentNullException(nameof(obj));

		// Only the exact type T is accepted; a subclass of T is rejected as well.
		if (obj.GetType() != typeof(T))
			throw new ArgumentException(nameof(obj));

		var result = new PacketWriter();

		// The header goes first, using the length stored in it; the body written afterwards is not
		// measured, so both must agree.
		WriteHeader(result, obj.Header);

		var message = (T)obj;

		this.WriteBody(result, message);

		return result.mtf();
	}

	#endregion


	#region protected

	/// <summary>
	/// Serializes the message. Header is not present.
	/// </summary>
	/// <param name="writer">Output writer.</param>
	/// <param name="message">Message to be serialized.</param>
	protected abstract void WriteBody(PacketWriter writer, T message);


	protected virtual void WriteHeader(PacketWriter writer, MessageHeader header)
	{
		writer.mto((byte)header.MessageType);

		PacketWriterExtensions.WritePacket(writer, header.Length);
	}

	/// <summary>
	/// Writes the list of <see cref="ExtensionType"/> that message <paramref name="extensionsOwner"/> owns.
	/// </summary>
	/// <param name="packetStream">Output writer.</param>
	/// <param name="extensionsOwner">Owner of the extensions.</param>
	protected virtual void WriteExtensions(PacketWriter packetStream, IExtensionCollection extensionsOwner)
	{
		if (packetStream == null)
			throw new ArgumentNullException(nameof(packetStream));

		if (extensionsOwner == null)
			throw new ArgumentNullException(nameof(extensionsOwner));

		// The value written is a count of extensions cast to ushort; any count over 65535 wraps
		// around.
		int count = extensionsOwner.Count();

		packetStream.mtq((ushort)count);

		DataBuffer<Extension> extensions = extensionsOwner.Extensions;

		extensions.mzj(x => x.Write(packetStream));
	}

	#endregion

	#endregion
}
