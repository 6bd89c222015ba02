using Rebex.Net.Protocols.Ssh.Packets;
using System;

/// <summary>
/// Handles the server-side channel requests of the "ssh-connection" service:
/// channel types "session" and "direct-tcpip".
/// </summary>
class ChannelRequestHandler : ChannelContainer
{
    /// <summary>
    /// Kept next to the base class field so this class can reach the context the base stores
    /// privately.
    /// </summary>
    ChannelBase4 context;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelRequestHandler"/> class.
    /// </summary>
    public ChannelRequestHandler(AuthToken contextGateway)
        : base(contextGateway)
    {
    }

    protected internal override void Initialize(ChannelBase4 context)
    {
        // The base call must stay, since Complete in the base uses its own copy of the context.
        base.Initialize(context);
        this.context = context;
    }

    /// <summary>
    /// Processes the incoming packet of the connection service.
    /// </summary>
    /// <param name="type">
    /// Specifies the packet type.
    /// </param>
    /// <param name="packet">
    /// Contains the message payload data.
    /// </param>
    /// <param name="sequenceNumber">
    /// Sequence number of the packet.
    /// </param>
    /// <remarks>
    /// Channel open requests are handled here, global requests are rejected and
    /// the following packets are routed to the channel given by their channel number:
    ///
    /// SSH_MSG_CHANNEL_WINDOW_ADJUST
    /// SSH_MSG_CHANNEL_DATA
    /// SSH_MSG_CHANNEL_EXTENDED_DATA
    /// SSH_MSG_CHANNEL_EOF
    /// SSH_MSG_CHANNEL_CLOSE
    /// SSH_MSG_CHANNEL_REQUEST
    /// SSH_MSG_CHANNEL_SUCCESS
    /// SSH_MSG_CHANNEL_FAILURE
    /// </remarks>
    protected internal override void ProcessPacket(SshPacketType type, BigEndianWriter packet, int sequenceNumber)
    {
        // determine which packet arrived
        switch (type)
        {
            case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
                // global requests are not supported,
                // reject them if a reply is wanted
                if (new GlobalRequest(packet).WantReply)
                {
                    var failure = new RequestFailure();
                    // Only sent when WantReply is set; a request without it gets no answer at all.
                    context.SendPacket(failure, null);
                }
                break;

            case SshPacketType.SSH_MSG_CHANNEL_OPEN:
                // get channel open message object
                var open = new ChannelOpenPacket(packet);
                // determine the required channel type
                switch (open.ChannelType)
                {
                    case "session":
                        // Session channels are confirmed at once without asking the provider.
                        HandleDirectChannelOpen(open);
                        break;
                    case "direct-tcpip":
                        // When Listen returns true the open is answered later by its callback;
                        // only a false return refuses it here.
                        if (!IsTunnelOpenAllowed(open))
                            ErrorChannelOpen(open, SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED, "Unable to start tunnel.");
                        break;
                    // other channel types are refused with
                    // SSH_MSG_CHANNEL_OPEN_FAILURE message
                    // (with reason SSH_OPEN_UNKNOWN_CHANNEL_TYPE)
                    default:
                        ErrorChannelOpen(open, SSH_OPEN_RESULT.SSH_OPEN_UNKNOWN_CHANNEL_TYPE, "Unsupported channel type.");
                        break;
                }
                break;

            case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
            case SshPacketType.SSH_MSG_REQUEST_FAILURE:
            case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
            case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
                // This side never sends global requests or channel opens, so replies to them break
                // the protocol.
                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

            // rest of channel packets are for underlying channels,
            // everything is re-routed
            case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
            case SshPacketType.SSH_MSG_CHANNEL_DATA:
            case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
            case SshPacketType.SSH_MSG_CHANNEL_EOF:
            case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
            case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
            case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
            case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
                int channelNumber;
                try
                {
                    // parse the channel number from packet
                    channelNumber = packet.ReadInt32();
                }
                catch (Exception ex)
                {
                    // The flag differs from the other throws here; a packet too short to hold a
                    // channel number ends up here.
                    throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
                }

                // find channel in channel table and route it to underlying channel
                GetChannel(channelNumber).ProcessPacket(type, packet, sequenceNumber);

                // if the arrived packet was a channel close request,
                // unregister the closing channel
                if (type == SshPacketType.SSH_MSG_CHANNEL_CLOSE)
                    RemoveChannel(channelNumber);
                break;

            default:
                // Any packet type not listed is answered with SSH_MSG_UNIMPLEMENTED carrying the
                // sequence number.
                context.SendPacket(new UnimplementedPacket(sequenceNumber), null);
                break;
        }
    }

    /// <summary>
    /// The callback may run after this returns, so the open packet is captured and answered when
    /// the subsystem is ready or has failed.
    /// </summary>
    bool IsTunnelOpenAllowed(ChannelOpenPacket open)
    {
        return Listen(open.OriginHost, open.OriginPort, subsystem =>
        {
            if (subsystem == null)
            {
                // complain
                ErrorChannelOpen(open, SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED, "Unable to start tunnel.");
            }
            else
            {
                var channel = HandleDirectChannelOpen(open);
                // The subsystem is started on the channel before being attached to it.
                subsystem.Initialize(channel, null);
                channel.AttachSubsystem(subsystem);
            }
        });
    }

    SshChannel HandleDirectChannelOpen(ChannelOpenPacket open)
    {
        // The number is reserved first so a concurrent open cannot take it before the channel
        // object exists.
        int localChannelNumber = AllocateChannelId();
        SshChannel channel = default;
        try
        {
            var confirmationFlag = context.IgnoreUnsupported;
            var settings = new ChannelOpenConfirmationPacket(open.SenderChannel, localChannelNumber, confirmationFlag ? 1u : 0u);
            channel = new SshChannel(context, this, open, settings, false);
            // The table entry is filled before the confirmation goes out, so data that follows it
            // finds the channel.
            SetChannel(localChannelNumber, channel);
            // send the confirmation
            context.SendPacket(settings, null);

            return channel;
        }
        catch
        {
            // Frees the reserved number when building or confirming fails, then the original error
            // goes on up.
            RemoveChannel(localChannelNumber);
            throw;
        }
    }

    void ErrorChannelOpen(ChannelOpenPacket aOpen, SSH_OPEN_RESULT result, string message)
    {
        var failure = new ChannelOpenFailurePacket(aOpen.SenderChannel, result, message);
        context.SendPacket(failure, null);
    }
}
