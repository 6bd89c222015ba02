/*
 * Extends the Diffie-Hellman exchange with an SSPI token loop on an AuthRequest taken from the
 * builder at construction. A KEXGSS_INIT packet carries the client's value and first token; the
 * shared secret is derived at once and the token goes to the request. Each CONTINUE passes the
 * next token. Replies carry the returned token until the request reports completion. At that point
 * the exchange hash is signed as a MIC and sent with the server value. Group requests go to the
 * base class.
 */
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;


class SspiKeyExchange : DiffieHellmanKeyExchange2
{
    private byte[] clientValue;
    private byte[] serverValue;
    private byte[] hostKey;
    private AuthRequest credo;


    public SspiKeyExchange(DirectTcpipChannel packetDispatcher, AuthRequestBuilder credoBuilder, AlgorithmProvider gateway, AsymmetricKeyProvider keyPairFactory, int groupSize)
        : base(packetDispatcher, gateway, keyPairFactory, groupSize)
    {
        credo = credoBuilder.GetMessage();
    }

    public SspiKeyExchange(DirectTcpipChannel packetDispatcher, AuthRequestBuilder credoBuilder, AlgorithmProvider gateway, AsymmetricKeyProvider keyPairFactory)
        : base(packetDispatcher, gateway, keyPairFactory)
    {
        credo = credoBuilder.GetMessage();
    }


    public override bool ProcessPacket(SshPacketType type, BigEndianWriter msg)
    {
        try
        {
            bool completed = false;
            byte[] token = null;

            switch (type)
            {
                case SshPacketType.SSH_MSG_KEXGSS_INIT:
                    // A second INIT after the values are set is refused.
                    if (clientValue != null || serverValue != null)
                        throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

                    // The host key is empty here, so the exchange hash is built over an empty host
                    // key field.
                    hostKey = new byte[0];
                    var init = new ExtendedExchangePacket(msg);

                    // compute shared number and store session key
                    ComputeSharedSecret(init, out clientValue, out serverValue);
                    token = credo.ProcessToken(init.ExtraValue, out completed);
                    break;

                case SshPacketType.SSH_MSG_KEXGSS_CONTINUE:
                    // CONTINUE is accepted only after an INIT has set these values.
                    if (clientValue == null || serverValue == null || hostKey == null)
                        throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

                    var next = new SingleValuePacket(msg);
                    token = credo.ProcessToken(next.Value, out completed);
                    break;

                case SshPacketType.SSH_MSG_KEXGSS_GROUPREQ:
                    return base.ProcessPacket(type, msg);

                default:
                    throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            }

            SshPacket reply;
            if (completed)
            {
                ComputeExchangeHash(hostKey, clientValue, serverValue);
                byte[] mic = credo.SignMessage(ExchangeHash);
                reply = new GexInitExtendedPacket(serverValue, mic, token);
            }
            else
            {
                reply = new SingleValuePacket(token);
            }

            packetDispatcher.SendMessage(reply, null);
            // Returns true while tokens are still being exchanged, following the base convention
            // that true asks for more packets.
            return !completed;
        }
        catch (SspiException ex)
        {
            // On an SSPI failure, the error is logged and a packet carrying the message is sent
            // before the exchange is ended with KeyExchangeFailed.
            string message = "Error during SSPI key exchange. ";
            packetDispatcher.Log(LogLevel.Error, "{0} Exception: {1}", new object[] { message, ex });
            packetDispatcher.SendMessage(new DhGexRequestPacket2(0, 0, message), null);
            throw new SshException(true, DisconnectReason.KeyExchangeFailed, message);
        }
    }
}
