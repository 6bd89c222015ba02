/*
 * Base for server-side key exchange algorithms. Initialize stores the hash provider plus the
 * version, host key and KEXINIT data that subclasses feed into the exchange hash. ProcessPacket is
 * then driven once per incoming packet until it returns false.
 */
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Cryptography;

abstract class KeyExchangeAlgorithm
{
    protected HashProvider hashProvider;
    protected byte[] clientVersion;
    protected byte[] serverVersion;
    protected byte[] serverHostKey;
    protected byte[] serverKexInit;

    public abstract byte[] SharedSecret { get; }
    public abstract byte[] ExchangeHash { get; }


    public abstract bool ProcessPacket(SshPacketType type, BigEndianWriter msg);


    public virtual void Initialize(HashProvider hashProvider, byte[] clientVersion, byte[] serverVersion, byte[] serverHostKey, byte[] serverKexInit)
    {
        this.hashProvider = hashProvider;
        this.clientVersion = clientVersion;
        this.serverVersion = serverVersion;
        this.serverHostKey = serverHostKey;
        this.serverKexInit = serverKexInit;
    }
}
