using Rebex;
using System;
using System.Collections.Generic;

/// <summary>
/// Base class for the server-side "ssh-connection" service. Keeps the table of channels opened within the connection.
/// </summary>
abstract class ChannelContainer : KeyExchangeMethod
{
    /// <summary>
    /// Guards channelTable and channelNumber; every read or write of the table takes this lock, and
    /// Complete holds it while notifying channels.
    /// </summary>
    readonly object channelLock;
    ChannelBase4 context;
    readonly Dictionary<int, SshChannel> channelTable;
    readonly AuthToken contextGateway;
    /// <summary>
    /// Next candidate local channel number; it only grows, so numbers are handed out in rising
    /// order and skip ones still in the table.
    /// </summary>
    int channelNumber;

    /// <summary>
    /// Gets name of the service.
    /// </summary>
    public override string Name
    {
        get { return "ssh-connection"; }
    }

    /// <summary>
    /// Obtains the channels currently held in the channel table.
    /// </summary>
    /// <returns>
    /// Array of the channels, including reserved entries.
    /// </returns>
    public override ChannelBase3[] GetExchangeSteps()
    {
        // create collection
        List<ChannelBase3> stat = new List<ChannelBase3>();

        // initiate locking
        lock (channelLock)
        {
            // collect channels
            foreach (SshChannel channel in channelTable.Values)
                stat.Add(channel);
        }

        // done
        return stat.ToArray();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelContainer"/> class.
    /// </summary>
    public ChannelContainer(AuthToken contextGateway)
    {
        channelLock = new object();
        channelTable = new Dictionary<int, SshChannel>();
        this.contextGateway = contextGateway;
    }

    /// <summary>
    /// Allocates unique channel number of the channel.
    /// </summary>
    /// <returns>
    /// A value which identifies unused channel number.
    /// </returns>
    internal int AllocateChannelId()
    {
        // The loop never ends while every int key is taken, and channelNumber wraps past
        // int.MaxValue to negative values.
        int cnum;

        // initiate locking
        lock (channelLock)
        {
            // search channel
            do
            {
                // Example: with 0 and 1 in use and channelNumber at 0, the loop tries 0, then 1,
                // then returns 2 and leaves channelNumber at 3.
                cnum = channelNumber;
                channelNumber++;
            }
            while (channelTable.ContainsKey(cnum));

            // reserve space
            channelTable.Add(cnum, null);
        }

        // done
        return cnum;
    }

    /// <summary>
    /// Adds channel 'channel' with identification number 'channelNumber' to the internal channel table.
    /// </summary>
    /// <param name="channelNumber">
    /// Identification number of the channel.
    /// </param>
    /// <param name="channel">
    /// Channel.
    /// </param>
    internal void SetChannel(int channelNumber, SshChannel channel)
    {
        // The indexer replaces the null placeholder left by AllocateChannelId, and adds the entry
        // if the number was never reserved.
        lock (channelLock)
        {
            channelTable[channelNumber] = channel;
        }
    }

    /// <summary>
    /// Removes channel from the internal channel table.
    /// </summary>
    /// <param name="channelNumber">
    /// Channel number of the channel to remove.
    /// </param>
    internal void RemoveChannel(int channelNumber)
    {
        lock (channelLock)
        {
            // A close for an unknown number disconnects the whole connection with a protocol error
            // instead of being ignored.
            if (!channelTable.ContainsKey(channelNumber))
                throw new SshException(true, DisconnectReason.ProtocolError, StringFormatter.Format("Channel {0} does not exist.", new object[] { channelNumber }));

            channelTable.Remove(channelNumber);
        }
    }

    /// <summary>
    /// Finds a channel with specified local channel number.
    /// </summary>
    /// <param name="channelNumber">
    /// Channel number of the channel to be found.
    /// </param>
    /// <returns>
    /// <see cref="SshChannel"/> object with specified local channel number.
    /// </returns>
    internal SshChannel GetChannel(int channelNumber)
    {
        lock (channelLock)
        {
            SshChannel channel;
            // A number that is reserved but not yet set is found and returns null, so callers get
            // null rather than an exception.
            if (!channelTable.TryGetValue(channelNumber, out channel))
                throw new SshException(true, DisconnectReason.ProtocolError, StringFormatter.Format("Channel {0} does not exist.", new object[] { channelNumber }));

            return channel;
        }
    }

    /// <summary>
    /// Provides notification that the context has being started.
    /// </summary>
    /// <param name="context">
    /// Context of the connection.
    /// </param>
    protected internal override void Initialize(ChannelBase4 context)
    {
        this.context = context;
    }

    /// <summary>
    /// Provides notification that the context is shutting down. Each open channel is shut down.
    /// </summary>
    protected internal override void Complete()
    {
        // initiate locking
        lock (channelLock)
        {
            // iterate through the channels
            foreach (SshChannel channel in channelTable.Values)
            {
                // Reserved entries hold null until SetChannel fills them, so they are skipped.
                if (channel != null)
                {
                    context.LogMessage(LogLevel.Verbose, StringFormatter.Format("Shutting down channel {0}.", new object[] { channel.LocalChannelNumber }));
                    channel.NotifyRemoteClosed();
                }
            }

            // clear channel table
            channelTable.Clear();
        }
    }

    internal Subsystem OpenStream(string keyType, string keyFile, out string error)
    {
        return contextGateway.OpenStream(keyType, keyFile, out error);
    }

    internal bool Listen(string hostname, int port, Action<Subsystem> onSubsystemAvailable)
    {
        return contextGateway.Listen(hostname, port, onSubsystemAvailable);
    }

    internal object GetProviderState()
    {
        return contextGateway.GetProviderState();
    }
}
