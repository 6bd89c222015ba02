using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Processes the connection protocol packets and opens the channels requested by the client.
/// </summary>
internal class ConnectionService : ConnectionServiceBase
{
	/// <summary>
	/// A second copy of the context the base class also keeps; both are set together in Initialize.
	/// </summary>
	private ConnectionContext context;

	/// <summary>
	/// Creates a new connection service using the specified provider.
	/// </summary>
	/// <param name="provider">
	/// The provider to use.
	/// </param>
	public ConnectionService(
		AuthResult provider
		)
		: 
		base(provider)
	{
	}

	protected internal override void Initialize(ConnectionContext context)
	{
		// The base call must come first, because the base class logs through its own copy of the
		// context during Reset.
		base.Initialize(context);
		this.context = context;
	}

	/// <summary>
	/// Processes a packet that was intended for the channel system - the packet
	/// may contain a message on the channel layer or a message intended for a
	/// specific channel (which is identified within the packet).
	/// </summary>
	/// <param name="packetType">
	/// The type of the packet.
	/// </param>
	/// <param name="packetReader">
	/// The packet itself.
	/// </param>
	/// <param name="sequenceNumber">The sequence number of the received packet.</param>
	protected internal override void DispatchPacket(
		SshPacketType packetType,
		PacketWriter packetReader,
		int sequenceNumber
		)
	{
		int channelId;

		switch (packetType)
		{
			case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
				// global requests are not supported
				if (new GlobalRequestPacket(packetReader).WantReply)
					this.context.SendPacket(new RequestFailurePacket(), null);
				return;

			// This server never sends global requests or opens channels itself, so any reply to
			// one breaks the protocol.
			case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
			case SshPacketType.SSH_MSG_REQUEST_FAILURE:
			case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
			case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
				throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

			case SshPacketType.SSH_MSG_CHANNEL_OPEN:
				var packet = new ChannelOpenPacket(packetReader);

				switch (packet.ChannelType)
				{
					case "session":
						CreateRemoteChannel(packet);
						break;

					case "direct-tcpip":
						// The reply to the client is sent later, from the tunnel callback, not
						// during this call.
						OpenDirectTcpipChannel(packet);
						break;

					default:
						RejectChannel(packet, SSH_OPEN_RESULT.SSH_OPEN_UNKNOWN_CHANNEL_TYPE, "Unsupported channel type.");
						break;
				}
				return;

			case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
			case SshPacketType.SSH_MSG_CHANNEL_DATA:
			case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
			case SshPacketType.SSH_MSG_CHANNEL_EOF:
			case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
			case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
			case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
			case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
				// these packets must always be used with an invoking channel - just
				// forwarding the packet (after reading the channel number from it)

				try
				{
					// Each of these messages starts with the recipient channel number, which is
					// the local ID this side handed out.
					channelId = packetReader.ReadInt32();	// recipient channel
				}
				catch (Exception ex)
				{
					// Here the exception's first argument is false, while every other protocol
					// error in this class passes true.
					throw new SshException2(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
				}

				// An unknown ID throws and disconnects; a reserved ID with no channel yet gives
				// null and fails on this call.
				GetChannel(channelId).HandlePacket(packetType, packetReader, sequenceNumber);

				if (packetType != SshPacketType.SSH_MSG_CHANNEL_CLOSE)
					return;

				// The channel sees its close message before its ID is freed for use again.
				RemoveChannel(channelId);
				break;

			default:
				// Any other message type gets an unimplemented reply that carries the packet's
				// sequence number.
				this.context.SendPacket(new UnimplementedPacket2(sequenceNumber), null);
				return;
		}
	}

	/// <summary>
	/// Starts a tunnel for a "direct-tcpip" channel request and opens the channel once the tunnel is connected.
	/// </summary>
	/// <param name="packet">
	/// Packet responsible for channel creation.
	/// </param>
	private void OpenDirectTcpipChannel(ChannelOpenPacket packet)
	{
		// This can run after the call has returned; a null result means the tunnel could not
		// connect.
		Action<ChannelResult> onTunnelConnected = result =>
		{
			if (result == null)
			{
				RejectChannel(packet, SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED, "Unable to start tunnel.");
				return;
			}

			// The channel is confirmed to the client first, and only then bound to the tunnel.
			var channel = CreateRemoteChannel(packet);
			result.Complete(channel, null);
			channel.TryAttachSubsystem(result);
		};

		// A false return means forwarding was refused outright, so the failure is reported as
		// administratively prohibited rather than as a connect failure.
		if (!StartForwarding(packet.DestinationHost, packet.DestinationPort, onTunnelConnected))
			RejectChannel(packet, SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED, "Unable to start tunnel.");
	}

	/// <summary>
	/// Creates a new channel using data received from the packet and confirms it
	/// to the client.
	/// </summary>
	/// <param name="packet">
	/// Packet responsible for channel creation.
	/// </param>
	/// <returns>
	/// Already created <see cref="SshChannel2" /> object.
	/// </returns>
	private SshChannel2 CreateRemoteChannel(
		ChannelOpenPacket packet
		)
	{
		// The ID is reserved before the confirmation is built, because the confirmation carries
		// it.
		var localId = AllocateChannelId();

		try
		{
			var confirmation = new ChannelOpenConfirmationPacket(packet.SenderChannel, localId, this.context.HasChannelOpenFlag ? 1u : 0u);
			var channel = new SshChannel2(this.context, this, packet, confirmation, false);
			// The channel goes into the map before the confirmation is sent, so the client's first
			// channel message always finds it.
			SetChannel(localId, channel);
			this.context.SendPacket(confirmation, null);
			return channel;
		}
		catch
		{
			// Frees the reserved ID if building the channel or sending the confirmation throws.
			RemoveChannel(localId);
			throw;
		}
	}

	/// <summary>
	/// Rejects the requested channel.
	/// </summary>
	private void RejectChannel(ChannelOpenPacket packet, SSH_OPEN_RESULT result, string description)
	{
		// No local ID is used; only the client's sender channel number is echoed back.
		var failure = new ChannelOpenFailurePacket(packet.SenderChannel, result, description);
		this.context.SendPacket(failure, null);
	}
}
