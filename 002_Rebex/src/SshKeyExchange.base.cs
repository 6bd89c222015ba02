/*
 * Holds the hash provider, the two key-exchange-init payloads and the two version strings that a
 * derived exchange feeds into its exchange hash; Initialize must run before HandlePacket, because
 * derived classes read these fields when they compute the exchange hash.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class KeyExchangeBase
{
    protected HashProvider sessionIdentifier;
    protected byte[] serverKexInit;
    protected byte[] clientKexInit;
    protected byte[] clientVersion;
    protected byte[] serverVersion;

    public abstract byte[] ExchangeHash { get; }
    public abstract byte[] SharedSecret { get; }

    public abstract bool HandlePacket(SshPacketType packetType, PacketWriter packetReader);

    public virtual void Initialize(HashProvider hashProvider, byte[] serverKexInit, byte[] clientKexInit, byte[] clientVersion, byte[] serverVersion)
    {
        this.sessionIdentifier = hashProvider;
        this.serverVersion = serverVersion;
        this.clientVersion = clientVersion;
        this.clientKexInit = clientKexInit;
        this.serverKexInit = serverKexInit;
    }
}
