using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

internal class TimeoutOverrides : TimeoutOptions
{
    /// <summary>
    /// Stays null until one of the Set*Timeout methods runs; after that it holds the options built
    /// by WithOverrides, and every timeout getter below reads from it instead of the base values.
    /// </summary>
    private TimeoutOptions overrides;
    public TimeoutOverrides(TimeSpan connectTimeout, TimeSpan sendTimeout, TimeSpan receiveTimeout) : base(connectTimeout, sendTimeout, receiveTimeout)
    {
    }

    public TimeoutOverrides(TimeSpan connectTimeout, TimeSpan ioTimeout) : base(connectTimeout, ioTimeout)
    {
    }

    public TimeoutOverrides(int connectTimeout, int sendTimeout, int receiveTimeout) : base(connectTimeout, sendTimeout, receiveTimeout)
    {
    }

    public TimeoutOverrides(int connectTimeout, int ioTimeout) : base(connectTimeout, ioTimeout)
    {
    }

    public TimeoutOverrides(TimeSpan timeout) : base(timeout)
    {
    }

    public TimeoutOverrides(int timeout) : base(timeout)
    {
    }

    /// <summary>
    /// Each override reads the latest override object when one exists and otherwise the constructor
    /// values, so a setter call changes what all of these properties return.
    /// </summary>
    public override TimeSpan ConnectTimeout
    {
        get
        {
            return (overrides == null) ? base.ConnectTimeout : overrides.ConnectTimeout;
        }
    }

    public override TimeSpan SendTimeout
    {
        get
        {
            return (overrides == null) ? base.SendTimeout : overrides.SendTimeout;
        }
    }

    public override TimeSpan ReceiveTimeout
    {
        get
        {
            return (overrides == null) ? base.ReceiveTimeout : overrides.ReceiveTimeout;
        }
    }

    public override int ConnectTimeoutMs
    {
        get
        {
            return (overrides != null) ? overrides.ConnectTimeoutMs : base.ConnectTimeoutMs;
        }
    }

    /// <summary>
    /// This reads the connect slot of the active options, not a receive slot, and passes it through
    /// ClampTimeout, so 0 or any negative value becomes -1.
    /// </summary>
    public int EffectiveReadTimeoutMilliseconds
    {
        get
        {
            return ClampTimeout((overrides == null) ? base.ConnectTimeoutMs : overrides.ConnectTimeoutMs);
        }
    }

    public override int SendTimeoutMs
    {
        get
        {
            return (overrides == null) ? base.SendTimeoutMs : overrides.SendTimeoutMs;
        }
    }

    /// <summary>
    /// This reads the send slot of the active options and clamps it in the same way, so 0 or any
    /// negative value becomes -1.
    /// </summary>
    public int EffectiveWriteTimeoutMilliseconds
    {
        get
        {
            return ClampTimeout((overrides == null) ? base.SendTimeoutMs : overrides.SendTimeoutMs);
        }
    }

    public override int ReceiveTimeoutMs
    {
        get
        {
            return (overrides != null) ? overrides.ReceiveTimeoutMs : base.ReceiveTimeoutMs;
        }
    }

    /// <summary>
    /// This sets the first two slots to the same normalized value and passes null for the third.
    /// The first call starts from this instance, whose getters still return base values because
    /// overrides is null at that point. Later calls start from the previous overrides, so earlier
    /// settings carry forward.
    /// </summary>
    public void SetReadWriteTimeout(int timeout)
    {
        int num = NormalizeTimeout(timeout);
        overrides = ((overrides == null) ? this : overrides).WithOverrides(num, num, null);
    }

    /// <summary>
    /// This changes only the first slot, which EffectiveReadTimeoutMilliseconds reads through
    /// ConnectTimeoutMs.
    /// </summary>
    public void SetReadTimeout(int timeout)
    {
        int num = NormalizeTimeout(timeout);
        overrides = ((overrides == null) ? this : overrides).WithOverrides(num, null, null);
    }

    /// <summary>
    /// This changes only the second slot, which SendTimeoutMs and EffectiveWriteTimeoutMilliseconds
    /// read.
    /// </summary>
    public void SetWriteTimeout(int timeout)
    {
        int num = NormalizeTimeout(timeout);
        overrides = ((overrides == null) ? this : overrides).WithOverrides(null, num, null);
    }

    /// <summary>
    /// Values below -1 throw. Both -1 and 0 become -1. Positive values under one second are raised
    /// to 1000, so 250 gives 1000, while 5000 stays 5000.
    /// </summary>
    private static int NormalizeTimeout(int value)
    {
        if (value < -1)
        {
            throw ArgumentChecks.ArgumentOutOfRange("value", value, "Timeout is out of range of valid values.");
        }
        if (value <= 0)
        {
            return -1;
        }
        return (value < 1000) ? 1000 : value;
    }

    /// <summary>
    /// Any value of 0 or below maps to -1, so 0 and -7 both give -1, and a positive value such as
    /// 30000 passes through unchanged.
    /// </summary>
    public static int ClampTimeout(int timeout)
    {
        return (timeout <= 0) ? (-1) : timeout;
    }
}

/// <summary>
/// Reads and writes always go straight to the inner channel. Dispose, DisposeAsync and
/// ShutdownAsync do nothing while the latch is locked, which leaves the inner channel open. The
/// latch is checked at the moment of each call, so locking it later does not undo a cleanup that
/// has already run.
/// </summary>
internal class SuppressibleCleanupChannel : ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel
{
    private readonly ChannelBase innerChannel;
    private readonly AtomicLatch suppressCleanupSwitch;
    /// <summary>
    /// Both arguments are required. The latch is kept by reference, so whoever holds it decides
    /// later whether cleanup reaches the inner channel.
    /// </summary>
    public SuppressibleCleanupChannel(ChannelBase innerChannel, AtomicLatch suppressCleanupSwitch)
    {
        if (innerChannel == null)
        {
            throw new ArgumentNullException("innerChannel");
        }
        if (suppressCleanupSwitch == null)
        {
            throw new ArgumentNullException("suppressCleanupSwitch");
        }
        this.innerChannel = innerChannel;
        this.suppressCleanupSwitch = suppressCleanupSwitch;
    }

    public void Dispose()
    {
        if (suppressCleanupSwitch.IsLocked)
        {
            return;
        }
        innerChannel.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        return (!suppressCleanupSwitch.IsLocked) ? innerChannel.DisposeAsync() : CompletedTasks.CompletedValueTask;
    }

    public Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        return innerChannel.WriteAsync(buffer);
    }

    public Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        return innerChannel.ReadAsync(buffer);
    }

    public Task ShutdownAsync()
    {
        return (!suppressCleanupSwitch.IsLocked) ? innerChannel.ShutdownAsync() : CompletedTasks.CompletedTask;
    }
}

/// <summary>
/// This exception carries what is needed to retry a handshake at a lower version: the raw
/// ClientHello bytes, the data already received, the endpoint role and the protocol state. It
/// always reports ProtocolDowngrade as its alert code.
/// </summary>
internal class Tls13DowngradeAlert : InternalTlsException
{
    public const string DowngradeMessage = "TLS 1.3 - downgrade required.";
    private Segment<byte> clientHello;
    private AlertLevel role;
    private ProtocolVersion state;
    private Segment<byte> replayData;
    /// <summary>
    /// A default role and empty segments are rejected, so any instance built here always has both
    /// byte segments filled.
    /// </summary>
    public Tls13DowngradeAlert(AlertLevel endPointRole, ProtocolVersion protocolState, Segment<byte> clientHelloRawData, Segment<byte> replayReceivedData) : base("TLS 1.3 - downgrade required.")
    {
        if (endPointRole == default(AlertLevel))
        {
            throw new ArgumentException("endPointRole");
        }
        if (clientHelloRawData.IsEmpty)
        {
            throw new ArgumentException("clientHelloRawData");
        }
        if (replayReceivedData.IsEmpty)
        {
            throw new ArgumentException("replayReceivedData");
        }
        EndPointRole = endPointRole;
        ProtocolState = protocolState;
        ReplayReceivedData = replayReceivedData;
        ClientHelloRawData = clientHelloRawData;
    }

    /// <summary>
    /// This constructor only passes the info to the base, and it does not set the four properties
    /// declared here.
    /// </summary>
    protected Tls13DowngradeAlert(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public Segment<byte> ClientHelloRawData
    {
        get
        {
            return clientHello;
        }
        private set
        {
            clientHello = value;
        }
    }

    public override AlertDescription2 AlertCode
    {
        get
        {
            return AlertDescription2.ProtocolDowngrade;
        }
    }

    public AlertLevel EndPointRole
    {
        get
        {
            return role;
        }
        private set
        {
            role = value;
        }
    }

    public ProtocolVersion ProtocolState
    {
        get
        {
            return state;
        }
        private set
        {
            state = value;
        }
    }

    public Segment<byte> ReplayReceivedData
    {
        get
        {
            return replayData;
        }
        private set
        {
            replayData = value;
        }
    }
}
