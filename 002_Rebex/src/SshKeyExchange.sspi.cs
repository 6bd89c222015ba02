/*
 * Runs the server side of a GSS-API key exchange on top of the Diffie-Hellman exchange. The first
 * KEXDH_INIT computes the shared secret and passes the client's extra data to the security context
 * negotiation. Later KEXDH_REPLY packets carry further tokens. Once negotiation completes, the
 * exchange hash is computed and signed with a MIC, and the final reply is sent. A group request is
 * handed to the base class's key size negotiation.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Implements the GSS-API SSH key exchange methods.
/// </summary>
internal class GssKeyExchange : DiffieHellmanKeyExchange
{
    private byte[] clientValue;
    private byte[] serverValue;
    private byte[] hostKey;
    private SshClientOptions options;

    public GssKeyExchange(ServerSession session, ConnectionSettings settings, IServerAlgorithms algorithms, IHostKeySigner signer, int keySize)
        : base(session, algorithms, signer, keySize)
    {
        this.options = settings.GetOptions();
    }

    public GssKeyExchange(ServerSession session, ConnectionSettings settings, IServerAlgorithms algorithms, IHostKeySigner signer)
        : base(session, algorithms, signer)
    {
        this.options = settings.GetOptions();
    }

    public override bool HandlePacket(SshPacketType packetType, PacketWriter packetReader)
    {
        bool isComplete;
        byte[] outputToken;
        try
        {
            switch (packetType)
            {
                case SshPacketType.SSH_MSG_KEXDH_INIT:
                    {
                        // Only one init packet is accepted; once the DH values are set, another
                        // one is a protocol error.
                        if (this.clientValue != null || this.serverValue != null)
                            throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

                        // An empty host key is hashed in place of a real one. Because it is
                        // non-null, it also lets the check in the reply case pass.
                        this.hostKey = new byte[0];
                        var packet = new KexDhInitExtendedPacket(packetReader);
                        ComputeSharedSecret(packet, out this.clientValue, out this.serverValue);
                        outputToken = this.options.NegotiateSecurityContext(packet.ExtraData, out isComplete);
                        break;
                    }

                case SshPacketType.SSH_MSG_KEXDH_REPLY:
                    {
                        // Continuation tokens are accepted only after an init packet has set all
                        // three values.
                        if (this.clientValue == null || this.serverValue == null || this.hostKey == null)
                            throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

                        var packet = new KexDhHostKeyPacket(packetReader);
                        outputToken = this.options.NegotiateSecurityContext(packet.HostKey, out isComplete);
                        break;
                    }

                // The base class picks a group size, sends the group and returns true, so more
                // packets are expected.
                case SshPacketType.SSH_MSG_KEXGSS_GROUPREQ:
                    return base.HandlePacket(packetType, packetReader);

                default:
                    throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            }

            SshPacket reply;
            if (isComplete)
            {
                // proceed to sending the hash
                ComputeExchangeHash(this.hostKey, this.clientValue, this.serverValue);
                var mic = this.options.GetMIC(ExchangeHash);
                reply = new DhGexParametersPacket(this.serverValue, mic, outputToken);
            }
            else
            {
                // send the token to continue the negotiation
                reply = new KexDhHostKeyPacket(outputToken);
            }

            this.packetSender.SendPacket(reply, null);
            // Returns true while the security context still needs tokens, and false after the
            // final reply carrying the MIC has been sent.
            return !isComplete;
        }
        catch (NativeCallException ex)
        {
            const string message = "Error during SSPI key exchange. ";

            // A native failure is logged and reported to the peer in a packet, then raised as a
            // key-exchange-failed disconnect.
            this.packetSender.LogWriteLine(LogLevel.Error, "{0} Exception: {1}", new object[] { message, ex });

            this.packetSender.SendPacket(new DhGexRequestPacket2(0, 0, message), null);
            throw new SshException2(true, DisconnectReason.KeyExchangeFailed, message);
        }
    }
}
