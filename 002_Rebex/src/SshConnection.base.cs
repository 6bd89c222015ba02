using System;
using System.Collections.Generic;
using Rebex;

/// <summary>
/// Provides base functionality for the SSH connection protocol using the <see cref="SshChannel2">SshChannel2</see> system.
/// This class is intended as a base for more specialized services which open the actual channel types.
/// </summary>
internal abstract class ConnectionServiceBase : MessageHandlerBase
{
	/// <summary>
	/// Lock guarding the channel map.
	/// </summary>
	private readonly object lockObj = new object();

	/// <summary>
	/// Set only by Initialize, so Reset must not run before Initialize or the log call would hit a
	/// null context.
	/// </summary>
	private ConnectionContext context;

	/// <summary>
	/// Maps from channel IDs to their respective <see cref="SshChannel2">SshChannel2</see> objects.
	/// </summary>
	private readonly Dictionary<int, SshChannel2> channels;

	/// <summary>
	/// Each channel has a local ID which is assigned when the
	/// channel is created. This number is the next ID to try, which is incremented
	/// for each allocation.
	/// </summary>
	private int nextChannelId;

	/// <summary>
	/// Every channel and tunnel request is passed through to this object; the class adds no checks
	/// of its own.
	/// </summary>
	private readonly AuthResult provider;

	/// <summary>
	/// Creates a new <see cref="ConnectionServiceBase" /> instance using the specified provider.
	/// </summary>
	/// <param name="provider">
	/// Provider to use.
	/// </param>
	public ConnectionServiceBase(
		AuthResult provider
		)
	{
		// A key may hold null between AllocateChannelId and SetChannel; every reader of the values
		// has to allow for that.
		this.channels = new Dictionary<int, SshChannel2>();
		this.provider = provider;
	}

	/// <summary>
	/// Gets the name of the SSH connection protocol - a constant, in this case.
	/// </summary>
	public override string Name
	{
		get { return "ssh-connection"; }
	}

	/// <summary>
	/// Gets a list of existing channels.
	/// </summary>
	public override PacketHandler[] GetHandlers()
	{
		// The handlers are copied while locked so callers can walk the array without holding the
		// lock.
		var handlers = new List<PacketHandler>();
		lock (this.lockObj)
		{
			foreach (var channel in this.channels.Values)
			{
				// Slots reserved but not yet filled are added as null entries too.
				handlers.Add(channel);
			}
		}
		return handlers.ToArray();
	}

	/// <summary>
	/// Reserves a new local channel ID.
	/// </summary>
	/// <returns>
	/// Reserved channel ID.
	/// </returns>
	internal int AllocateChannelId()
	{
		// The search and the reservation share one lock, so two callers can never be given the
		// same ID.
		lock (this.lockObj)
		{
			int channelNumber;

			// finding the first unused number in the loop

			do
			{
				// The counter only rises and skips IDs still in use; after int.MaxValue it wraps
				// to negative numbers, which are handed out as well.
				channelNumber = this.nextChannelId++;
			}
			while (this.channels.ContainsKey(channelNumber));

			// reserving the channel number

			this.channels.Add(channelNumber, null);

			// The number is already in the map with a null value, so a second allocation cannot
			// take it before SetChannel runs.
			return channelNumber;
		}
	}

	/// <summary>
	/// Assigns the specified channel to a specific channel number.
	/// </summary>
	/// <param name="channelId">
	/// A channel number previously reserved for a channel.
	/// </param>
	/// <param name="channel">
	/// The SshChannel2 object to be recorded.
	/// </param>
	/// <remarks>
	/// <para>
	/// This method assigns a channel to the specified channel number, as was
	/// reserved in a previous call to <see cref="AllocateChannelId" />.
	/// </para>
	/// </remarks>
	internal void SetChannel(
		int channelId,
		SshChannel2 channel
		)
	{
		lock (this.lockObj)
		{
			// The indexer also adds an ID that was never reserved, and replaces any channel
			// already stored under it.
			this.channels[channelId] = channel;
		}
	}

	/// <summary>
	/// Removes a channel from the current connection.
	/// </summary>
	/// <param name="channelId">
	/// The number of the channel, which is to be closed.
	/// </param>
	internal void RemoveChannel(
		int channelId
		)
	{
		lock (this.lockObj)
		{
			// An unknown ID is a protocol error that disconnects the session, not a silent no-op.
			if (!this.channels.ContainsKey(channelId))
				throw new SshException2(true, DisconnectReason.ProtocolError, StringFormatter.Format("Channel {0} does not exist.", new object[] { channelId }));

			this.channels.Remove(channelId);
		}
	}

	/// <summary>
	/// Gets an existing channel, with its channel ID equal to the specified number.
	/// </summary>
	/// <param name="channelId">
	/// A local channel ID.
	/// </param>
	/// <returns>
	/// An <see cref="SshChannel2" /> object registered under <paramref name="channelId" />.
	/// </returns>
	/// <seealso cref="AllocateChannelId" />
	/// <seealso cref="SetChannel" />
	internal SshChannel2 GetChannel(int channelId)
	{
		lock (this.lockObj)
		{
			// An ID that is reserved but not yet assigned passes this check and returns null.
			if (!this.channels.TryGetValue(channelId, out var channel))
				throw new SshException2(true, DisconnectReason.ProtocolError, StringFormatter.Format("Channel {0} does not exist.", new object[] { channelId }));

			return channel;
		}
	}

	/// <summary>
	/// Stores the connection context used by this service.
	/// </summary>
	protected internal override void Initialize(ConnectionContext context)
	{
		this.context = context;
	}

	/// <summary>
	/// Shuts down all the channels of the connection.
	/// </summary>
	protected internal override void Reset()
	{
		lock (this.lockObj)
		{
			// shutting down all the channels
			foreach (var channel in this.channels.Values)
			{
				// Reserved slots still hold null and have no channel to finish.
				if (channel != null)
				{
					this.context.LogWriteLine(LogLevel.Verbose, StringFormatter.Format("Shutting down channel {0}.", new object[] { channel.LocalChannelId }));
					channel.FinishChannel();
				}
			}

			// Cleared only after every channel has been finished, so IDs can be used again from
			// here on.
			this.channels.Clear();
		}
	}

	internal ChannelResult CreateConnection(string includedPublicKeyAlgorithm, string excludedPublicKeyAlgorithm, out string algorithmUsed)
	{
		return this.provider.CreateConnection(includedPublicKeyAlgorithm, excludedPublicKeyAlgorithm, out algorithmUsed);
	}

	internal bool StartForwarding(string host, int port,
		Action<ChannelResult> callback)
	{
		return this.provider.StartForwarding(host, port, callback);
	}

	internal object GetProviderInfo()
	{
		return this.provider.GetProviderInfo();
	}
}
