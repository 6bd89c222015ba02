// https://tools.ietf.org/html/rfc4256
// https://tools.ietf.org/html/rfc4252#section-8

internal abstract class UserAuthenticator
{
    /// <summary>
    /// Method names carried in SSH user authentication requests.
    /// </summary>
    public const string NoneMethod = "none";
    public const string KeyboardInteractiveMethod = "keyboard-interactive";
    public const string PasswordMethod = "password";
    public const string PublicKeyMethod = "publickey";

    /// <summary>
    /// Each subclass decides from the packet type of the current step whether authentication
    /// succeeds.
    /// </summary>
    public abstract bool TryAuthenticate(
        Rebex.Net.Protocols.Ssh.Packets.SshPacketType step, PacketWriter data);

    public abstract MessageHandlerBase CreateRequest();

    public virtual void Reset()
    {
    }

    /// <summary>
    /// Null by default; subclasses may override to supply a banner.
    /// </summary>
    public virtual string Banner => null;

    protected UserAuthenticator()
    {
    }
}

internal class ConnectionSettings
{
    private SshClientOptions options;

    public SshClientOptions GetOptions() => options;

    public ConnectionSettings(string user, string home)
    {
        // The close policy, encoding mode and trace flags are fixed; the last three arguments are
        // left null.
        options = new SshClientOptions(user, ClosePolicy.CloseOnIdle, EncodingMode.Padded2, home, TraceFlags.TraceExit, null, null, null);
    }
}
