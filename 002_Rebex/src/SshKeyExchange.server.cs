using System;
using Rebex.Security.Cryptography;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Implements the server side of the Diffie-Hellman SSH key exchange methods.
/// </summary>
internal class DiffieHellmanKeyExchange : KeyExchangeBase
{
    /// <summary>
    /// The initializer makes no difference; each constructor sets this field on its own.
    /// </summary>
    private readonly bool isGroupExchange = false;
    private readonly IServerAlgorithms algorithms;
    protected readonly ServerSession packetSender;
    protected readonly IHostKeySigner signer;
    /// <summary>
    /// Stays zero until the first negotiation message has been handled; after that, packets go to
    /// the key step.
    /// </summary>
    private int groupRequestCount;
    private DiffieHellmanParameters parameters;
    private byte[] sharedSecret;
    private byte[] exchangeHash;
    private DhKeySizePacket keySizeRequest;

    public override byte[] ExchangeHash { get { return this.exchangeHash; } }
    public override byte[] SharedSecret { get { return this.sharedSecret; } }

    /// <param name="session">Provides session-oriented services like sending packets and logging.</param>
    /// <param name="algorithms">Supported key sizes and group parameters.</param>
    /// <param name="signer">Server host key.</param>
    /// <param name="keySize">
    /// Size of the predefined group used for the key exchange; no key size negotiation takes place.
    /// </param>
    public DiffieHellmanKeyExchange(
        ServerSession session,
        IServerAlgorithms algorithms,
        IHostKeySigner signer,
        int keySize
        )
        :
        this(session, algorithms, signer)
    {
        // The fixed-group constructor chains to the group-exchange one, which sets the flag to
        // true, so it is set back to false here after that.
        this.parameters = KeyAgreement.GetPredefinedParameters(keySize);
        this.isGroupExchange = false;
    }

    /// <summary>
    /// Initializes a new instance of the <b>DiffieHellmanKeyExchange</b> class
    /// which negotiates the group size with the client.
    /// </summary>
    /// <param name="session">Provides session-oriented services like sending packets and logging.</param>
    /// <param name="algorithms">Supported key sizes and group parameters.</param>
    /// <param name="signer">Server host key.</param>
    public DiffieHellmanKeyExchange(ServerSession session, IServerAlgorithms algorithms, IHostKeySigner signer)
    {
        this.isGroupExchange = true;
        this.packetSender = session;
        this.algorithms = algorithms;
        this.signer = signer;
    }

    /// <summary>
    /// Processes key exchange packets and generates the session key on the end.
    /// </summary>
    /// <returns>
    /// True if more key exchange packets are expected.
    /// </returns>
    /// <param name="packetType">
    /// Type of the incoming packet.
    /// </param>
    /// <param name="packetReader">
    /// Incoming packet.
    /// </param>
    public override bool HandlePacket(SshPacketType packetType, PacketWriter packetReader)
    {
        // The first message of a group exchange must be the size request; the server replies with
        // p and g and waits for the client's value.
        if (this.groupRequestCount == 0 && this.isGroupExchange)
        {
            // key size negotiation
            SshPacketType responseType;
            switch (packetType)
            {
                case SshPacketType.SSH_MSG_KEXDH_INIT:
                case SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST:
                    responseType = SshPacketType.SSH_MSG_KEXDH_REPLY;
                    break;

                case SshPacketType.SSH_MSG_KEXGSS_GROUPREQ:
                    responseType = SshPacketType.SSH_MSG_KEXGSS_GROUP;
                    break;

                default:
                    throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            }

            this.keySizeRequest = new DhKeySizePacket(packetReader, packetType);

            var supportedKeySizes = this.algorithms.GetSupportedKeySizes();
            var preference = this.keySizeRequest.PreferredSize;
            var suitableKeySize = 0;

            // Picks the first supported size in range that is at least the preferred size; failing
            // that, the last one in range. Example: supported {1024, 2048, 4096}, range 1024 to
            // 8192, preferred 3000 gives 4096; preferred 8000 also gives 4096.
            for (var i = 0; i < supportedKeySizes.Length; i++)
            {
                var keySize = supportedKeySizes[i];
                if (this.keySizeRequest.MinSize <= keySize && keySize <= this.keySizeRequest.MaxSize)
                {
                    suitableKeySize = keySize;
                    if (suitableKeySize >= preference)
                        break;
                }
            }

            // Zero means no supported size lay within the client's range.
            if (suitableKeySize == 0 || !this.algorithms.TryDeriveParameters(suitableKeySize, out this.parameters))
                throw new SshException2(true, DisconnectReason.ProtocolError, "Requested key size is not supported.");

            // send server parameters
            var packet = new KexRawDataPacket(this.parameters.P, this.parameters.G, responseType);
            this.packetSender.SendPacket(packet, null);
            // The counter moves only after p and g have been sent, so a failed request never
            // reaches the key step.
            this.groupRequestCount++;
            return true;
        }

        // prepare key
        BinaryPayloadPacket kex;

        if (this.isGroupExchange)
        {
            // Once group negotiation is done, only the group init message is accepted.
            if (packetType != SshPacketType.SSH_MSG_KEX_DH_GEX_INIT) throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            kex = new DhGexInitPacket(packetReader);
        }
        else
        {
            if (packetType != SshPacketType.SSH_MSG_KEXDH_INIT) throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            kex = new KeyExchangeDhInitPacket2(packetReader);
        }

        byte[] clientPublicKey, serverPublicKey;
        ComputeSharedSecret(kex, out clientPublicKey, out serverPublicKey);

        var hostKey = this.signer.GetPublicKey();
        // The hash must be finished before signing, because the signature covers ExchangeHash.
        ComputeExchangeHash(hostKey, clientPublicKey, serverPublicKey);
        var signature = this.signer.Sign(ExchangeHash);

        KeyExchangeReplyPacket response;
        if (this.isGroupExchange)
            response = new DhGexReplyPacket(hostKey, serverPublicKey, signature);
        else
            response = new KexDhReplyPacket(hostKey, serverPublicKey, signature);
        this.packetSender.SendPacket(response, null);

        // False tells the caller that the exchange is complete.
        return false;
    }

    /// <summary>
    /// Computes the shared secret from the client's public value and creates the
    /// server's public value [=g^y mod p].
    /// </summary>
    /// <param name="packet">
    /// Packet carrying the client's public value "e".
    /// </param>
    /// <param name="clientPublicKey">
    /// The client's public value "e".
    /// </param>
    /// <param name="serverPublicKey">
    /// The server's public value "f".
    /// </param>
    protected void ComputeSharedSecret(BinaryPayloadPacket packet, out byte[] clientPublicKey, out byte[] serverPublicKey)
    {
        using (var agreement = new KeyAgreement())
        {
            // Parameters must be set, either by the fixed-group constructor or by negotiation;
            // otherwise the import has no group to use.
            agreement.ImportParameters(this.parameters);
            clientPublicKey = packet.Payload;
            // The secret is stored on this object, and ComputeExchangeHash reads it from there
            // later.
            this.sharedSecret = agreement.DeriveSharedSecret(clientPublicKey);
            serverPublicKey = agreement.GetPublicValue();
        }
    }

    /// <summary>
    /// Creates a message digest, in which it hashes all key exchange data we have
    /// received and sent.
    /// </summary>
    /// <param name="hostKey">
    /// The server's host key.
    /// </param>
    /// <param name="clientPublicKey">
    /// The public number "e" obtained from client.
    /// </param>
    /// <param name="serverPublicKey">
    /// The server's public number "f".
    /// </param>
    protected void ComputeExchangeHash(
        byte[] hostKey,
        byte[] clientPublicKey,
        byte[] serverPublicKey)
    {
        var writer = new PacketWriter();

        // The four fields are hashed in Initialize's parameter order, which KeyExchangeSession
        // fills with V_C, V_S, I_C and I_S; both sides must hash the same order or the signature
        // will not verify.
        writer.WriteString(this.serverKexInit);
        writer.WriteString(this.clientKexInit);
        writer.WriteString(this.clientVersion);
        writer.WriteString(this.serverVersion);
        writer.WriteString(hostKey);

        if (this.isGroupExchange)
        {
            // The old-style request carries only the preferred size, so the minimum and maximum go
            // into the hash only for the newer form.
            if (!this.keySizeRequest.IsClassicDh)
                writer.WriteInt32(this.keySizeRequest.MinSize);
            writer.WriteInt32(this.keySizeRequest.PreferredSize);
            if (!this.keySizeRequest.IsClassicDh)
                writer.WriteInt32(this.keySizeRequest.MaxSize);
            writer.WriteMpint(this.parameters.P);
            writer.WriteMpint(this.parameters.G);
        }

        writer.WriteMpint(clientPublicKey);
        writer.WriteMpint(serverPublicKey);
        // The shared secret is the last field written, after both public values.
        writer.WriteMpint(this.sharedSecret);

        this.exchangeHash = this.sessionIdentifier.ComputeHash(writer.ToArray());
    }
}
