/*
 * Runs the server side of a Diffie-Hellman key exchange, either over a fixed group chosen by size
 * in the constructor or over a group negotiated with the client. ProcessPacket is called once per
 * incoming packet. In group exchange, the first call picks a group from the gateway's sizes and
 * returns true to ask for more. The final call takes the client's public value, derives the shared
 * secret, hashes and signs the exchange with the host key, sends the reply and returns false.
 * Initialize from the base class must run before that final call, because the hash reads its
 * fields.
 */
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;

class DiffieHellmanKeyExchange2 : KeyExchangeAlgorithm
{
    private readonly bool isGroupExchange;
    private readonly AlgorithmProvider gateway;
    protected readonly DirectTcpipChannel packetDispatcher;
    protected readonly AsymmetricKeyProvider keyPairFactory;

    int state;
    private DiffieHellmanParameters parameters;
    private byte[] k;
    private byte[] h;
    private DhGexRequestPacket request;

    public override byte[] SharedSecret { get { return k; } }
    public override byte[] ExchangeHash { get { return h; } }

    /// <summary>
    /// Chains to the group-exchange constructor for the shared fields and then resets
    /// isGroupExchange to false. That reset must come after the chained call, because that
    /// constructor sets the flag to true.
    /// </summary>
    public DiffieHellmanKeyExchange2(DirectTcpipChannel packetDispatcher, AlgorithmProvider gateway, AsymmetricKeyProvider keyPairFactory, int groupSize)
        : this(packetDispatcher, gateway, keyPairFactory)
    {
        isGroupExchange = false;
        parameters = CryptoProvider.GetGroupParameters(groupSize);
    }

    public DiffieHellmanKeyExchange2(DirectTcpipChannel packetDispatcher, AlgorithmProvider gateway, AsymmetricKeyProvider keyPairFactory)
    {
        isGroupExchange = true;
        this.packetDispatcher = packetDispatcher;
        this.gateway = gateway;
        this.keyPairFactory = keyPairFactory;
    }


    public override bool ProcessPacket(SshPacketType type, BigEndianWriter msg)
    {
        // state is 0 only until a group has been sent, so this branch handles just the first
        // packet of a group exchange. A fixed-group exchange skips it and goes straight to the
        // final step.
        if (state == 0 && isGroupExchange)
        {
            // the group is negotiated first
            SshPacketType replyType;
            switch (type)
            {
                // the legacy group request shares its number with SSH_MSG_KEXDH_INIT
                case SshPacketType.SSH_MSG_KEXDH_INIT:
                case SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST:
                    replyType = SshPacketType.SSH_MSG_KEXDH_REPLY;
                    break;

                case SshPacketType.SSH_MSG_KEXGSS_GROUPREQ:
                    replyType = SshPacketType.SSH_MSG_KEXGSS_GROUP;
                    break;

                default:
                    throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            }

            request = new DhGexRequestPacket(msg, type);

            int[] sizes = gateway.GetDHMinimalKeySizes();
            int preferred = request.Preferred;
            int selected = 0;

            // Walks the sizes in array order, keeping the latest one inside the client's range and
            // stopping at the first that reaches the preferred size. For example, sizes {1024,
            // 2048, 4096} with minimum 1024, preferred 3000 and maximum 8192 end at 4096. With
            // maximum 2048 the result is 2048.
            for (int index = 0; index < sizes.Length; index++)
            {
                int size = sizes[index];

                // skip sizes out of the requested range
                if (request.Minimum > size || size > request.Maximum)
                    continue;

                selected = size;
                if (selected >= preferred)
                    break;
            }

            // selected stays 0 when no size falls inside the requested range.
            if ((selected == 0) || !gateway.TryGetDHGroupParameters(selected, out parameters))
                throw new SshException(true, DisconnectReason.ProtocolError, "Requested key size is not supported.");

            var res = new TwoBlobPacket(parameters.P, parameters.G, replyType);
            packetDispatcher.SendPacket(res, null);

            // Moves to state 1, so the next packet takes the init path below.
            state++;
            return true;
        }

        // Each mode accepts only its own init packet type; anything else ends the connection with
        // a protocol error.
        ExchangeValuePacket init;
        if (isGroupExchange)
        {
            if (type != SshPacketType.SSH_MSG_KEX_DH_GEX_INIT)
                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            init = new DhGexInitPacket(msg);
        }
        else
        {
            if (type != SshPacketType.SSH_MSG_KEXDH_INIT)
                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            init = new DhInitPacket(msg);
        }

        byte[] clientValue, serverValue;
        ComputeSharedSecret(init, out clientValue, out serverValue);

        byte[] hostKey = keyPairFactory.ExportKey();
        ComputeExchangeHash(hostKey, clientValue, serverValue);
        byte[] signature = keyPairFactory.SignData(ExchangeHash);

        DhReplyPacketBase reply;
        if (isGroupExchange)
            reply = new DhGexReplyPacket(hostKey, serverValue, signature);
        else
            reply = new DhReplyPacket(hostKey, serverValue, signature);

        packetDispatcher.SendPacket(reply, null);
        // false tells the caller that the exchange is finished.
        return false;
    }

    /// <summary>
    /// Needs parameters to be set, either from the constructor or from negotiation. Stores the
    /// derived secret in k for SharedSecret and returns the client and server public values for the
    /// hash.
    /// </summary>
    protected void ComputeSharedSecret(ExchangeValuePacket dh, out byte[] clientValue, out byte[] serverValue)
    {
        using (var serverDh = new CryptoProvider())
        {
            serverDh.ImportParameters(parameters);
            clientValue = dh.ExchangeValue;
            k = serverDh.DeriveSharedSecret(clientValue);
            serverValue = serverDh.ExportPublicValue();
        }
    }

    /// <summary>
    /// Field order is fixed and must match what the client hashes. In the legacy request format,
    /// minimum and maximum are left out. request is read only in group exchange, since it stays
    /// null otherwise.
    /// </summary>
    protected void ComputeExchangeHash(byte[] hostKey, byte[] clientValue, byte[] serverValue)
    {
        var msg = new BigEndianWriter();
        msg.WriteString(clientVersion);
        msg.WriteString(serverVersion);
        msg.WriteString(serverHostKey);
        msg.WriteString(serverKexInit);
        msg.WriteString(hostKey);

        if (isGroupExchange)
        {
            if (!request.IsLegacyFormat)
                msg.WriteInt32(request.Minimum);
            msg.WriteInt32(request.Preferred);
            if (!request.IsLegacyFormat)
                msg.WriteInt32(request.Maximum);
            msg.WriteMpint(parameters.P);
            msg.WriteMpint(parameters.G);
        }

        msg.WriteMpint(clientValue);
        msg.WriteMpint(serverValue);
        msg.WriteMpint(k);

        // The result is stored in h, which ExchangeHash returns and the caller signs.
        h = hashProvider.ComputeHash(msg.ToArray());
    }
}
