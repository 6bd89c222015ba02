using System;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Channel used for transmitting session-related data.
/// </summary>
internal class SshChannel2 : PacketHandler, ChannelSession
{

	private readonly int localID;
	private readonly int remoteID;
	private readonly ChannelPacketWriter writer;
	private readonly ConnectionContext client;
	private readonly ConnectionServiceBase listener;
	private readonly DateTime openTime;
	private readonly uint remoteBufferSize;
	private long localWindowSize;
	private long remoteWindowSize;
	private long localBytesTotal;
	private long remoteBytesTotal;
	private SshSessionChannelState state;
	private ChannelResult subsystem;

	// pty parameters
	private string termType;
	private int termColums;
	private int termRows;

	private readonly object syncRoot = new object();

	/// <summary>
	/// Initializes a new instance of the 
	/// <see cref="SshChannel2"/> class.
	/// </summary>
	/// <param name="client">Connection which owns this channel.</param>
	/// <param name="listener">Specifies the service responsible for creating subsystems for this channel.</param>
	/// <param name="request">Channel open request.</param>
	/// <param name="response">Channel open confirmation.</param>
	/// <param name="isClient">Indicates whether the channel open request was sent by the local side.</param>
	internal SshChannel2(ConnectionContext client, ConnectionServiceBase listener, ChannelOpenPacket request, ChannelOpenConfirmationPacket response, bool isClient)
	{
		this.openTime = DateTime.Now.ToUniversalTime();
		if (isClient)
		{
			this.remoteID = response.SenderChannel;
			this.remoteWindowSize = response.InitialWindowSize;
			// The peer's maximum packet size is clamped to the range 256..32768. For example, an
			// advertised 100000 becomes 32768 and an advertised 0 becomes 256.
			this.remoteBufferSize = Math.Min(32768u, Math.Max(response.MaxPacketSize, 256u));

			this.localID = request.SenderChannel;
			this.localWindowSize = request.InitialWindowSize;
		}
		else
		{
			this.localID = response.SenderChannel;
			this.localWindowSize = response.InitialWindowSize;
			this.remoteID = request.SenderChannel;
			this.remoteWindowSize = request.InitialWindowSize;
			this.remoteBufferSize = Math.Min(32768u, Math.Max(request.MaxPacketSize, 256u));
		}

		this.writer = new ChannelPacketWriter(this.remoteID);
		this.client = client;
		this.listener = listener;
	}

	/// <summary>
	/// Closes the this channel.
	/// </summary>
	/// <param name="exitCode">Exit code of the process.</param>
	/// <remarks>
	/// <para>If the close notification was already sent or the channel has been finished, this method does nothing.
	/// If the <b>exitCode</b> parameter is specified, an "exit-status" request is sent before the close notification.</para>
	/// <para>Otherwise, the exit code may be left as <b>null</b>.</para> 
	/// </remarks>
	public void Close(int? exitCode)
	{
		lock (syncRoot)
		{
			// Close sends only once, and never after the channel is finished. The exit-status
			// request must go out before CLOSE, because nothing can follow a close on the channel.
			if ((state & SshSessionChannelState.ChannelCloseSent) == SshSessionChannelState.ChannelCloseSent)
				return;
			if ((state & SshSessionChannelState.ChannelClosed) == SshSessionChannelState.ChannelClosed)
				return;
			else
				state |= SshSessionChannelState.ChannelCloseSent;


			if (exitCode != null)
				this.SendChannelPacket(new ChannelRequestPacket("exit-status", exitCode.Value));
			this.SendInternal(SshPacketType.SSH_MSG_CHANNEL_CLOSE);

		}

	}

	/// <summary>
	/// Sends the notification about no more data from the local side.
	/// </summary>
	/// <remarks>
	/// <para>When called, notification is sent and after that, you cannot send any more data.</para>
	/// <para>Calling this method when the channel has been finished or if EOF was already sent will be ignored.</para>
	/// </remarks>
	public void SendEof()
	{
		lock (syncRoot)
		{
			if ((state & SshSessionChannelState.ChannelEofSent) == SshSessionChannelState.ChannelEofSent)
				return;
			if ((state & SshSessionChannelState.ChannelClosed) == SshSessionChannelState.ChannelClosed)
				return;

			state |= SshSessionChannelState.ChannelEofSent;

			this.SendInternal(SshPacketType.SSH_MSG_CHANNEL_EOF);


		}
	}

	/// <summary>
	/// Sends the specified buffer of data to the client.
	/// </summary>
	/// <param name="buffer">Buffer of data which will be sent..</param>
	/// <param name="offset">Position in the <b>buffer</b> parameter from which we should start sending.</param><param name="count">Number of bytes to send.</param>
	/// <returns>Number of bytes processed.</returns>
	public int SendData(byte[] buffer, int offset, int count) => SendData(-1, buffer, offset, count);

	/// <summary>
	/// Sends the specified buffer of data to the client as regular or extended data, depending on <b>dataTypeCode</b> parameter.
	/// </summary>
	/// <param name="dataTypeCode">Type of data: -1 to send regular data, any other value is sent as the extended data type code (1 for stderr).</param>
	/// <param name="buffer">Buffer of data which will be sent..</param>
	/// <param name="offset">Position in the <b>buffer</b> parameter from which we should send</param><param name="count">Number of bytes to send.</param>
	/// <returns>Number of bytes processed.</returns>
	public int SendData(int dataTypeCode, byte[] buffer, int offset, int count)
	{

		ArgumentValidator.CheckBoundaries(buffer, offset, count);

		int retval = 0;
		while (count > 0)
		{
			int size;
			lock (syncRoot)
			{
				// After the channel is finished, the remaining bytes are reported as processed so
				// that callers stop looping, even though nothing more is written.
				if ((state & SshSessionChannelState.ChannelClosed) == SshSessionChannelState.ChannelClosed)
					return retval + count;

				// Sending requires ChannelOpen to be set and ChannelEofSent to be clear. This
				// means data after SendEof, or before a subsystem is attached, is rejected.
				if ((state & (SshSessionChannelState.ChannelOpen | SshSessionChannelState.ChannelEofSent)) != SshSessionChannelState.ChannelOpen)
					throw new SshException2(false, DisconnectReason.ByApplication, "Data cannot be sent in the current channel state.");

				// When the remote window is used up, this returns a partial count instead of
				// blocking. The caller must retry once a window adjust arrives.
				if (this.remoteWindowSize == 0)
					return retval;
				// Takes the smallest of the peer's packet limit, the bytes left to send and the
				// remote window. With a 32768 limit, 100000 bytes queued and a 5000-byte window,
				// this chunk is 5000 bytes and the next pass returns early because the window is
				// then 0.
				size = (int)(Math.Min(Math.Min(this.remoteBufferSize, count), this.remoteWindowSize));
				this.remoteWindowSize -= size;
			}

			// The writer is a single shared packet instance, so it stays locked from the moment it
			// is filled until SendPacket returns. Interleaved sends would otherwise overwrite each
			// other's payload.
			lock (this.writer)
			{
				this.writer.SetData(dataTypeCode, buffer, offset, size);
				client.SendPacket(this.writer, null);
			}
			retval += size;
			localBytesTotal += size;
			offset += size;
			count -= size;
		}


		return retval;

	}

	#region Internal Methods (packets)
	/// <summary>
	/// Sends a message without payload over the channel.
	/// </summary>
	/// <param name="packetType">Type of the message.</param>
	private void SendInternal(SshPacketType packetType)
	{
		lock (writer)
		{
			writer.SetControl(packetType);
			client.SendPacket(writer, null);
		}
	}

	/// <summary>
	/// Sends a channel packet to the remote client.
	/// </summary>
	/// <param name="packet">Packet to send.</param>
	private void SendChannelPacket(ChannelPacketBase packet)
	{
		lock (writer)
		{
			writer.SetRequest(packet);
			client.SendPacket(writer, null);
		}
	}

	/// <summary>
	/// Passes received data to the subsystem and adjusts the local window.
	/// </summary>
	private void ReceiveData(byte[] buffer, int offset, int count)
	{
		subsystem.SendData(buffer, offset, count);
		SendWindowAdjust();
	}

	/// <summary>
	/// Enlarges the local window when it has dropped below half of the size the subsystem can accept.
	/// </summary>
	public void SendWindowAdjust()
	{
		lock (syncRoot)
		{
			uint bytesToAdd = 0;
			int windowSize = subsystem.ReceiveWindowSize;
			// The window is refilled only once it falls below half of what the subsystem can
			// accept. This avoids sending an adjust after every data packet. With a capacity of
			// 65536 and 30000 remaining, 35536 is added and the window becomes 65536 again.
			if (windowSize >= localWindowSize && localWindowSize < windowSize / 2)
			{
				bytesToAdd = (uint)(windowSize - localWindowSize);
				localWindowSize = windowSize;
			}

			if (bytesToAdd > 0)
				SendChannelPacket(new WindowAdjustPacket(bytesToAdd));
		}
	}

	/// <summary>
	/// Indicates the client has sent us data, so we handle according to that data.
	/// </summary>
	/// <param name="packetType">Type of the packet.</param>
	/// <param name="packet">The remainder of the packet payload.</param>
	/// <param name="packetLength">Length of the packet payload.</param>
	/// <exception cref="SshException2">Thrown when an unexpected packet is received.</exception>
	internal void HandlePacket(SshPacketType packetType, PacketWriter packet, int packetLength)
	{
		// Any packet that arrives after FinishChannel is treated as fatal for the connection.
		if ((state & SshSessionChannelState.ChannelClosed) == SshSessionChannelState.ChannelClosed)
			throw new SshException2(true, DisconnectReason.ByApplication, "Received packet in an unsuitable channel state.");

		switch (packetType)
		{
			case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
				uint bytesToAdd = packet.ReadUInt32();
				// the remote host wants us to increase our window size.
				lock (syncRoot)
				{
					remoteWindowSize += bytesToAdd;
					// The remote window is tracked as a long so that a sum above the 32-bit limit
					// can be detected and treated as a protocol error instead of wrapping around.
					if (remoteWindowSize > 0xFFFFFFFF)
						throw new SshException2(true, DisconnectReason.ProtocolError, "Remote window size overflow.");
				}
				break;
			case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
			case SshPacketType.SSH_MSG_CHANNEL_DATA:
				// data type code
				if (packetType == SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA)
					packet.ReadInt32();

				// Get the count of bytes that the remote host is sending us.
				int dataLength = packet.ReadInt32();
				// Empty data packets are ignored before any state check, so they neither change
				// the window nor count as traffic.
				if (dataLength == 0)
					return;
				lock (syncRoot)
				{
					// Data is accepted only while the channel is open and before the peer has sent
					// EOF.
					if ((state & (SshSessionChannelState.ChannelOpen | SshSessionChannelState.ChannelEofReceived)) != SshSessionChannelState.ChannelOpen)
						throw new SshException2(true, DisconnectReason.ProtocolError, "Received data in an unsuitable channel state.");
					// A peer that sends more than the window it was granted violates flow control,
					// so the connection is dropped.
					if (dataLength < 0 || dataLength > localWindowSize)
						throw new SshException2(true, DisconnectReason.ProtocolError, "Received too much data, exceeding the local window size.");
					// Decrement the client's data quanity from our window.
					localWindowSize -= dataLength;
					remoteBytesTotal += dataLength;
				}

				// The payload is passed on in place, starting at the current read position. The
				// reader is then advanced past the payload so the packet stays consistent.
				ReceiveData(packet.ReadPermanentData(), packet.Position, dataLength);
				packet.ReadSkip(dataLength);
				return;
			case SshPacketType.SSH_MSG_CHANNEL_EOF:
				lock (syncRoot)
				{
					if ((state & SshSessionChannelState.ChannelEofReceived) == SshSessionChannelState.ChannelEofReceived)
						throw new SshException2(true, DisconnectReason.ProtocolError, "Received EOF in an unsuitable channel state.");
					else
						state |= SshSessionChannelState.ChannelEofReceived;

					// With no subsystem attached there is nothing to drain, so EOF closes the
					// channel right away. Close takes syncRoot again, which is allowed because
					// Monitor locks are reentrant.
					if (subsystem == null)
					{
						Close(null);
						return;
					}
				}
				// The subsystem is notified outside the lock, so its callbacks can send data or
				// close without holding syncRoot.
				subsystem.OnClientSentEof();
				return;
			case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
				lock (syncRoot)
				{
					// A second CLOSE from the peer is a protocol error. The error message reuses
					// the EOF wording.
					if ((state & SshSessionChannelState.ChannelCloseReceived) == SshSessionChannelState.ChannelCloseReceived)
						throw new SshException2(true, DisconnectReason.ProtocolError, "Received EOF in an unsuitable channel state.");
					else
						state |= SshSessionChannelState.ChannelCloseReceived;

					if (subsystem == null)
						return;
				}
				subsystem.OnClientClosed();
				return;
			case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
				var msg = new ChannelRequestPacket(packet);
				client.Log(LogLevel.Debug, "Received SSH_MSG_CHANNEL_REQUEST: {0}('{1}').",
					new object[] { msg.RequestType, msg.Command });
				string requestType = msg.RequestType;
				if (requestType == "shell")
				{
					if (ProcessInvokeOperation(null, null, msg.WantReply))
						return;
				}
				else if (requestType == "exec")
				{
					if (ProcessInvokeOperation(null, msg.Command, msg.WantReply))
						return;
				}
				else if (requestType == "subsystem")
				{
					if (ProcessInvokeOperation(msg.Command, null, msg.WantReply))
						return;
				}
				else if (requestType == "pty-req")
				{
					// A pty request is honoured only before a subsystem starts. It records the
					// terminal type, while ValidateTerminalInfo has already stored the size.
					if (this.subsystem == null && ValidateTerminalInfo(msg))
					{
						this.termType = msg.Command;
						if (msg.WantReply)
							this.SendInternal(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
						return;
					}
				}
				else if (requestType == "window-change")
				{
					// Window-change requires an earlier successful pty request. The new size is
					// stored even when no subsystem is running yet.
					if (this.termType != null && ValidateTerminalInfo(msg))
					{
						if (this.subsystem != null)
							subsystem.SetConsoleWindowSizeInternal(this.termType, this.termColums, this.termRows);

						if (msg.WantReply)
							this.SendInternal(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
						return;
					}
				}

				// Unknown requests, and those rejected above, get a failure reply only when the
				// peer asked for a reply.
				if (msg.WantReply)
					this.SendInternal(SshPacketType.SSH_MSG_CHANNEL_FAILURE);
				return;
			case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
			case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
				// This channel never sends requests that expect a reply, so a success or failure
				// message from the peer is unexpected.
				throw new SshException2(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
			default:
				// Unknown channel messages are answered with an unimplemented notice instead of
				// dropping the connection.
				client.SendPacket(new UnimplementedPacket2(packetLength), null);
				return;
		}
	}

	#endregion

	#region ProcessSpecific methods

	/// <summary>
	/// Indicates that a program was requested to be invoked for this channel instance.
	/// </summary>
	/// <param name="subsystemName">Name of the subsystem to start.
	/// The <b>null</b> string indicates that this method was called from a shell or exec operation.</param>
	/// <param name="shellCommand">Shell command to pass to the subsystem.</param>
	/// <param name="replyRequired">Indicates whether this packet sets "want reply" bit.</param>
	/// <returns>True if the subsystem has been started; otherwise, False.</returns>
	private bool ProcessInvokeOperation(string subsystemName, string shellCommand, bool replyRequired)
	{
		lock (syncRoot)
		{
			// A subsystem can start only once, on a channel whose state is still empty, and never
			// after EOF or close.
			if (this.state != 0)
				return false;
			if (this.subsystem != null)
				return false;
		}

		string error;
		bool success = false;
		try
		{
			// This call runs outside the lock because creating a subsystem can be slow or throw.
			// Any exception is turned into an error log and a failure reply.
			this.subsystem = this.listener.CreateConnection(subsystemName, shellCommand, out error);
			if (this.subsystem != null)
			{
				// setup the subsystem
				this.subsystem.SetConsoleWindowSizeInternal(this.termType, this.termColums, this.termRows);
				this.subsystem.SetClientDetailsInternal(this, shellCommand);
				success = true;
			}
		}
		catch (Exception ex)
		{
			error = ex.ToString();
		}

		if (!success)
		{
			this.client.Log(LogLevel.Error,
				"Error while initializing subsystem ({0}{1}{2}): {3}",
				new object[] { subsystemName, shellCommand == null ? "" : ", ", shellCommand, error });
			if (replyRequired)
				SendInternal(SshPacketType.SSH_MSG_CHANNEL_FAILURE);
			return false;
		}
		else
		{
			lock (syncRoot)
			{
				// the channel has an associated subsystem
				this.state |= SshSessionChannelState.ChannelOpen;

				this.subsystem.Init();
				SendWindowAdjust();

				if (replyRequired)
					SendInternal(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
			}
			return true;
		}
	}

	/// <summary>
	/// Attaches an already created subsystem to this channel and starts it.
	/// </summary>
	/// <param name="subsystem">Subystem to attach.</param>
	/// <returns>True if the subsystem has been attached; otherwise, False.</returns>
	/// <exception cref="ArgumentNullException"><b>subsystem</b> is null.</exception>
	internal bool TryAttachSubsystem(ChannelResult subsystem)
	{
		if (subsystem == null)	throw new ArgumentNullException("subsystem");
		lock (syncRoot)
		{
			if (state != 0)
				return false;
			if (this.subsystem != null)
				return false;
		}

		this.subsystem = subsystem;

		// the channel has an associated subsystem
		lock (syncRoot)
		{
			state |= SshSessionChannelState.ChannelOpen;
			subsystem.Init();
			SendWindowAdjust();
		}
		return true;
	}

	/// <summary>
	/// Marks the channel as finished and notifies the subsystem.
	/// </summary>
	internal void FinishChannel()
	{
		lock (syncRoot)
		{
			state |= SshSessionChannelState.ChannelClosed;
			if (subsystem == null)
				return;
		}
		subsystem.OnClientClosed();
	}

	#region Validation routines
	/// <summary>
	/// Checks whether the requested terminal size is valid and stores it.
	/// </summary>
	/// <param name="message">Message which contains the terminal size</param>
	/// <returns>True if the terminal size is valid; otherwise, False.</returns>
	private bool ValidateTerminalInfo(ChannelRequestPacket message)
	{
		int rows = message.TerminalHeight;
		int columns = message.TerminalWidth;
		// The terminal size must be between 2 and 999 in both directions. Otherwise the request
		// fails and the previous size is kept.
		if (rows < 2
			|| rows > 999
			|| columns < 2
			|| columns > 999)
			return false;
		this.termRows = rows;
		this.termColums = columns;

		return true;
	}
	#endregion

	#endregion 

	#region Public Properties
	/// <summary>
	/// Gets the local ID number of the channel.
	/// </summary>
	/// <value>Integer value representing the local ID.</value>
	public int LocalChannelId
	{
		get { return this.localID; }
	}

	/// <summary>
	/// Gets the ID number given for the channel by the remote side.
	/// </summary>
	/// <value>Integer value representing the remote ID.</value>
	public int RemoteChannelId
	{
		get { return this.remoteID; }
	}

	bool ChannelSession.IsClosed
	{
		// This reports closed only once the peer's CLOSE has arrived, not when this side sends its
		// own close.
		get { return (state & SshSessionChannelState.ChannelCloseReceived) == SshSessionChannelState.ChannelCloseReceived; }
	}

	int ChannelSession.ChannelId
	{
		get { return this.localID; }
	}

	string PacketHandler.CurrentSubsystemName
	{
		get
		{
			if (this.subsystem == null)
				return "none";
			return this.subsystem.SubsystemName;
		}
	}

	ChannelResult PacketHandler.Subsystem
	{
		get { return this.subsystem; }
	}

	DateTime PacketHandler.CreatedAt
	{
		get { return this.openTime; }
	}

	long PacketHandler.BytesReceived
	{
		get { return this.remoteBytesTotal; }
	}

	long PacketHandler.BytesSent
	{
		get { return this.localBytesTotal; }
	}

	string ChannelSession.ClientIdentification
	{
		get { return this.client.ClientIdentification; }
	}
	#endregion

	/// <summary>
	/// Reusable packet used for sending channel messages.
	/// </summary>
	private class ChannelPacketWriter : SshPacket
	{
		private readonly int channelId;
		private ChannelPacketBase request;
		private int dataType;
		private byte[] data;
		private int dataOffset;
		private int dataCount;

		public ChannelPacketWriter(int channelId) : base(default(SshPacketType))
		{
			this.channelId = channelId;
		}

		protected override void WriteBody(PacketWriter writer)
		{
			writer.WriteInt32(channelId);
			if (request != null)
			{
				request.Write(writer);
				return;
			}

			if (data == null)
				return;

			// Extended data carries its type code before the payload, while a code of -1 marks
			// plain channel data.
			if (dataType != -1)
				writer.WriteInt32(dataType);
			writer.WriteData(data, dataOffset, dataCount);
		}

		public void SetRequest(ChannelPacketBase request)
		{
			this.request = request;
			this.data = null;
			PacketType = request.PacketType;
		}

		public void SetControl(SshPacketType packetType)
		{
			this.request = null;
			this.data = null;
			PacketType = packetType;
		}

		public void SetData(int dataType, byte[] buffer, int offset, int count)
		{
			ArgumentValidator.CheckBoundaries(buffer, offset, count);
			this.request = null;
			this.dataType = dataType;
			this.data = buffer;
			this.dataOffset = offset;
			this.dataCount = count;
			if (dataType == -1)
				PacketType = SshPacketType.SSH_MSG_CHANNEL_DATA;
			else
				PacketType = SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA;
		}

		public override bool ReportsSendFailure
		{
			get
			{
				if (request == null)
					return true;
				ChannelRequestPacket channelRequest = request as ChannelRequestPacket;
				if (channelRequest == null)
					return true;
				// A request that expects no reply does not report a failed send. All other
				// messages report it.
				return channelRequest.WantReply;
			}
		}
	}
}
