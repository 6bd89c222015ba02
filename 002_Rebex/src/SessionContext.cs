/*
 * Gives one session's transport a per-thread handle that exposes its user, endpoint, uptime and
 * cipher, and can disconnect, release or send messages. A thread-local slot holds the current
 * context. Attach fills an empty slot and throws if a different context already occupies it.
 */
using System;
using System.Net;
using System.Threading;
using Rebex.Net;

internal class SessionContext {
    private static readonly ThreadLocal<SessionContext> current = new ThreadLocal<SessionContext>();
    private const string ForeignSessionMessage = "Could not attach new session on this thread. Found existing and unexpected foreign session. This can be sign of the significant problems in the server (UserfileSystem class) logic.";

    private readonly SessionTransport transport;
    private object tag;

    public static SessionContext Current => current.Value;

    internal IDisposable Attach() {
        this.EnsureNoForeignSession();
        var oldSession = current.Value;
        // With an empty slot, a ThreadLocalScope is created over this context and the slot. When
        // this same context is already attached, a default wgc is returned and the existing
        // binding stays.
        var disposable = oldSession == null ? (IDisposable)new ThreadLocalScope<SessionContext>(this, current) : default(wgc);
        return disposable;
    }

    private void EnsureNoForeignSession() {
        var oldSession = current.Value;
        // An empty slot or this same instance passes the check, so Attach may be repeated on one
        // thread.
        if (!(oldSession is SessionContext session)) {
            return;
        }

        if (!ReferenceEquals(session, this)) {
            throw new Exception(ForeignSessionMessage);
        }
    }

    internal SessionTransport Transport => transport;

    public int Timeout => transport.tty;

    public object Tag {
        get => tag;
        internal set => tag = value;
    }

    public yqm Context => (yqm)transport.tug;

    /// <summary>
    /// Only a transport that is a ConnectionContext provides a cipher. Any other transport reports
    /// SshCipher.None.
    /// </summary>
    public SshCipher Cipher => (transport as ConnectionContext)?.ckf ?? SshCipher.None;

    public string UserName => User?.UserName;

    /// <summary>
    /// This is null unless transport.tua is a ServerUser, and UserName is then null too.
    /// </summary>
    public ServerUser User => transport.tua as ServerUser;

    /// <summary>
    /// A remote endpoint that is not an IPEndPoint yields IPAddress.None.
    /// </summary>
    public IPAddress RemoteAddress => (transport.tuc as IPEndPoint)?.Address ?? IPAddress.None;

    public EndPoint RemoteEndPoint => transport.tuc;

    /// <summary>
    /// Subtracted from DateTime.UtcNow, so transport.tuh is expected in UTC.
    /// </summary>
    public TimeSpan Uptime => DateTime.UtcNow - transport.tuh;

    internal string ClientBanner => transport.tub;

    internal SessionContext(SessionTransport transport) {
        this.transport = transport;
    }

    public void Disconnect() => this.transport.uqg();

    internal void Release() => this.transport.Dispose();

    public void SendMessage(string message) {
        if (message == null) {
            throw new ArgumentNullException(nameof(message));
        }

        // The message is encoded once and then written to each handler whose ioa is an
        // AuthenticationRequest. If no handler matches, nothing is sent and no error is raised.
        var data = TextEncodings.bwp.GetBytes(message);
        var handlers = this.transport.uqe();
        for (var index = 0; index < handlers.Length; index++) {
            if (!(handlers[index].ioa is AuthenticationRequest request)) {
                continue;
            }

            request.ybn.tah(data, 0, data.Length);
        }
    }
}
