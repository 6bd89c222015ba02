/*
 * Runs one side, client or server, of an SSH transport session over a socket. It exchanges version
 * lines, frames and decodes packets through replaceable send and receive codecs, and routes each
 * incoming packet by type to transport handling, the key exchanger, the authenticator, or the
 * service created once authentication succeeds. Receiving is a chain of asynchronous reads: Start
 * sends the local version and calls ReceiveMore, whose completion (through SendProgress) enters
 * OnReceived, which either reads again or calls ProcessReceived, which dispatches one packet and
 * calls ReceiveMore again. Outgoing packets go through SendPacket, which checks the session state
 * under syncRoot and can hold back high-level packets during re-keying. A 20-second timer enforces
 * timeouts, starts re-keying and sends keep-alives, and shutdown runs through SendDisconnect,
 * Dispose or CloseSession, which set the state to Closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class ChannelBase4 : SessionCore, IDisposable
{
	/// <summary>
	/// Called by StartKeyExchange once for each key exchange, including every re-key, so each call
	/// must return a fresh exchanger.
	/// </summary>
	internal abstract KeyExchanger CreateKeyExchange();
	internal abstract KeyExchangeAlgorithm CreateNegotiator(string localName, string remoteName);
	/// <summary>
	/// Called on the server when a valid "ssh-userauth" service request arrives, and on the client
	/// after the first key exchange; the result is Reset before use.
	/// </summary>
	internal abstract AuthHandlerBase CreateAuthenticator();

	/// <summary>
	/// States advance in declaration order. SendPacket accepts packets at or above the
	/// user-authentication range only in Secured, and only DISCONNECT in Disconnecting.
	/// </summary>
	internal enum SessionState
	{
		Idle,
		Started,
		VersionExchanged,
		Secured,
		Disconnecting,
		Closed,
	}

	/// <summary>
	/// Guards state changes, the shared send buffer and the key exchange fields; SendPacket,
	/// StartKeyExchange and OnKeyExchangeFinished all take it, and a thread that already holds it
	/// can take it again.
	/// </summary>
	private readonly object syncRoot;
	private readonly AsyncSocket transport;
	private readonly Type logSourceType;
	private readonly int logSourceId;
	private readonly ChannelDefaults kind;
	private readonly Timer timer;
	private readonly int sessionId;
	private SshCipher cipher;
	private readonly DateTime startTime;
	private readonly EndPoint localEndPoint;
	private readonly EndPoint remoteEndPoint;
	/// <summary>
	/// Set to the current thread for the duration of DispatchPacket so SendPacket can tell whether
	/// it was called from packet processing, whose errors are logged later by HandleError.
	/// </summary>
	private Thread processingThread;
	/// <summary>
	/// Zero means the next packet's header has not been decoded yet; otherwise it holds the decoded
	/// length while ProcessReceived waits for the rest of the packet to arrive.
	/// </summary>
	private int packetLength;
	private readonly BigEndianWriter receiveBuffer;
	private ProtocolMessage receiveCodec;
	private readonly IgnorePacket ignorePacket;
	private readonly BigEndianWriter sendBuffer;
	private byte[] sendData;
	private ProtocolMessage sendCodec;
	private SessionState state;
	private SessionStatus status;
	private string remoteVersion;
	private string localVersion;
	/// <summary>
	/// Set in ProcessVersion for the first group of peer version prefixes; makes SendPacket hold
	/// back high-level packets while a key exchange is running.
	/// </summary>
	private bool remoteCannotReceiveDuringRekey;
	/// <summary>
	/// Set in ProcessVersion for the second group of peer version prefixes; stops OnTimer from
	/// starting re-keys by interval or byte count.
	/// </summary>
	private bool rekeyDisabled;
	/// <summary>
	/// Version lines without the CR/LF ending, passed to NegotiateAlgorithms for the key exchange.
	/// </summary>
	private byte[] remoteVersionBytes;
	private byte[] localVersionBytes;
	/// <summary>
	/// Taken from the first completed key exchange only and kept unchanged across later re-keys.
	/// </summary>
	private byte[] sessionIdentifier;
	private KexInitPacket localKexInit;
	private KexInitPacket remoteKexInit;
	/// <summary>
	/// Non-null exactly while a key exchange is in progress; SendPacket, DispatchPacket and OnTimer
	/// all test it.
	/// </summary>
	private KeyExchanger keyExchanger;
	private AuthHandlerBase authenticator;
	/// <summary>
	/// Null until authentication finishes; its presence separates the first key exchange from a
	/// re-key and selects the post-authentication timer checks.
	/// </summary>
	private KeyExchangeMethod service;
	private int lastKeyExchangeTick;
	/// <summary>
	/// Environment.TickCount values. lastActivityTick is updated on every sent or received packet,
	/// lastReceiveTick only on incoming channel data, and lastKeyExchangeTick when an exchange
	/// finishes.
	/// </summary>
	private int lastActivityTick;
	private int lastReceiveTick;
	/// <summary>
	/// Counts plain outgoing packet lengths plus raw received byte counts while Secured; reset at
	/// the start and end of each key exchange and compared with rekeyByteLimit.
	/// </summary>
	private long bytesSinceKeyExchange;
	private ILogWriter logWriter;
	private bool useReceiveIdleTimeout;
	/// <summary>
	/// The timeout settings below are whole seconds, and OnTimer ignores any value under 10 (or,
	/// for the byte limit, zero or less).
	/// </summary>
	private int idleTimeoutSeconds;
	private int keepAliveSeconds;
	private int authTimeoutSeconds;
	private int rekeyIntervalSeconds;
	private long rekeyByteLimit;
	/// <summary>
	/// When set, SendVersion starts the key exchange right after sending the version line instead
	/// of waiting for the peer's version.
	/// </summary>
	private bool clientVersionDeferred;
	private object userData;
	private bool ignoreUnsupported;

	public event EventHandler Initialized;
	public event EventHandler Authenticated;
	public event EventHandler<ValueEventArgs<Exception>> Closed;

	/// <summary>
	/// Maps known message types to their names for logs; any other value becomes the prefix plus
	/// its number, so type 99 yields "SSH_MSG_PACKET99".
	/// </summary>
	private static string GetPacketName(SshPacketType type)
	{
		switch (type)
		{
			case SshPacketType.SSH_MSG_DISCONNECT:
				return "SSH_MSG_DISCONNECT";
			case SshPacketType.SSH_MSG_IGNORE:
				return "SSH_MSG_IGNORE";
			case SshPacketType.SSH_MSG_UNIMPLEMENTED:
				return "SSH_MSG_UNIMPLEMENTED";
			case SshPacketType.SSH_MSG_DEBUG:
				return "SSH_MSG_DEBUG";
			case SshPacketType.SSH_MSG_SERVICE_REQUEST:
				return "SSH_MSG_SERVICE_REQUEST";
			case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
				return "SSH_MSG_SERVICE_ACCEPT";
			case SshPacketType.SSH_MSG_KEXINIT:
				return "SSH_MSG_KEXINIT";
			case SshPacketType.SSH_MSG_NEWKEYS:
				return "SSH_MSG_NEWKEYS";
			case SshPacketType.SSH_MSG_KEXDH_INIT:
				return "SSH_MSG_KEXDH_INIT";
			case SshPacketType.SSH_MSG_KEXDH_REPLY:
				return "SSH_MSG_KEXDH_REPLY";
			case SshPacketType.SSH_MSG_USERAUTH_REQUEST:
				return "SSH_MSG_USERAUTH_REQUEST";
			case SshPacketType.SSH_MSG_USERAUTH_FAILURE:
				return "SSH_MSG_USERAUTH_FAILURE";
			case SshPacketType.SSH_MSG_USERAUTH_SUCCESS:
				return "SSH_MSG_USERAUTH_SUCCESS";
			case SshPacketType.SSH_MSG_USERAUTH_BANNER:
				return "SSH_MSG_USERAUTH_BANNER";
			case SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE:
				return "SSH_MSG_USERAUTH_INFO_RESPONSE";
			case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
				return "SSH_MSG_GLOBAL_REQUEST";
			case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
				return "SSH_MSG_REQUEST_SUCCESS";
			case SshPacketType.SSH_MSG_REQUEST_FAILURE:
				return "SSH_MSG_REQUEST_FAILURE";
			case SshPacketType.SSH_MSG_CHANNEL_OPEN:
				return "SSH_MSG_CHANNEL_OPEN";
			case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
				return "SSH_MSG_CHANNEL_OPEN_CONFIRMATION";
			case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
				return "SSH_MSG_CHANNEL_OPEN_FAILURE";
			case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
				return "SSH_MSG_CHANNEL_WINDOW_ADJUST";
			case SshPacketType.SSH_MSG_CHANNEL_DATA:
				return "SSH_MSG_CHANNEL_DATA";
			case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
				return "SSH_MSG_CHANNEL_EXTENDED_DATA";
			case SshPacketType.SSH_MSG_CHANNEL_EOF:
				return "SSH_MSG_CHANNEL_EOF";
			case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
				return "SSH_MSG_CHANNEL_CLOSE";
			case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
				return "SSH_MSG_CHANNEL_REQUEST";
			case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
				return "SSH_MSG_CHANNEL_SUCCESS";
			case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
				return "SSH_MSG_CHANNEL_FAILURE";
			default:
				return "SSH_MSG_PACKET" + ((int)type).ToString();
		}
	}

	internal AsyncSocket Transport
	{
		get { return transport; }
	}

	public int SessionId
	{
		get { return sessionId; }
	}

	/// <summary>
	/// Reports SshCipher.None until a received KEXINIT has been negotiated.
	/// </summary>
	public SshCipher Cipher
	{
		get { return this.cipher ?? SshCipher.None; }
	}

	public object UserData
	{
		get { return userData; }
		set { userData = value; }
	}

	public string RemoteVersion
	{
		get { return remoteVersion; }
	}

	public byte[] SessionIdentifier
	{
		get { return sessionIdentifier; }
	}

	EndPoint SessionCore.RemoteEndPoint
	{
		get { return remoteEndPoint; }
	}

	ChannelBase3[] SessionCore.GetChannels()
	{
		// Before authentication there is no service, so callers get an empty array rather than
		// null.
		if (service == null) return new ChannelBase3[0];
		return service.GetExchangeSteps();
	}

	object SessionCore.ServiceState
	{
		get
		{
			// Only services that are a ChannelRequestHandler expose provider state; any other
			// service, or none, yields null.
			ChannelRequestHandler handler = service as ChannelRequestHandler;
			if (handler == null) return null;
			return handler.GetProviderState();
		}
	}

	SessionStatus SessionCore.Status
	{
		get { return status; }
	}

	DateTime SessionCore.StartTime
	{
		get { return startTime; }
	}

	public ILogWriter LogWriter
	{
		get { return logWriter; }
		set { logWriter = value; }
	}

	public int IdleTimeoutSeconds
	{
		get { return idleTimeoutSeconds; }
		set { idleTimeoutSeconds = value; }
	}

	public bool UseReceiveIdleTimeout
	{
		get { return useReceiveIdleTimeout; }
		set { useReceiveIdleTimeout = value; }
	}

	public int KeepAliveSeconds
	{
		get { return keepAliveSeconds; }
		set { keepAliveSeconds = value; }
	}

	public int AuthTimeoutSeconds
	{
		get { return authTimeoutSeconds; }
		set { authTimeoutSeconds = value; }
	}

	public int RekeyIntervalSeconds
	{
		get { return rekeyIntervalSeconds; }
		set { rekeyIntervalSeconds = value; }
	}

	public long RekeyByteLimit
	{
		get { return rekeyByteLimit; }
		set { rekeyByteLimit = value; }
	}

	public bool ClientVersionDeferred
	{
		get { return clientVersionDeferred; }
		set { clientVersionDeferred = value; }
	}

	public string LocalVersion
	{
		get { return localVersion; }
		set { localVersion = value; }
	}

	public bool IgnoreUnsupported
	{
		get { return ignoreUnsupported; }
		set { ignoreUnsupported = value; }
	}

	/// <summary>
	/// Messages below the writer's level are dropped; every logged line is prefixed with this
	/// session's id.
	/// </summary>
	public void LogMessage(LogLevel level, string message)
	{
		if (logWriter == null) return;
		if (level < logWriter.Level) return;
		logWriter.Write(level, logSourceType, logSourceId, "SSH", StringFormatter.Format("Session {0}: {1}", new object[] { sessionId, message }));
	}

	public void LogFormat(LogLevel level, string format, params object[] args)
	{
		// The level is checked before formatting so that dropped messages cost no string
		// formatting.
		if (logWriter == null) return;
		if (level < logWriter.Level) return;
		LogMessage(level, StringFormatter.Format(format, args));
	}

	internal ChannelBase4(Socket socket, Type logSourceType, int logSourceId, int sessionId, ChannelDefaults kind)
	{
		// Only the Client and Server kinds are accepted, since later code branches on exactly
		// these two.
		if (socket == null) throw new ArgumentNullException("socket");
		switch (kind)
		{
			case ChannelDefaults.Client:
			case ChannelDefaults.Server:
				break;
			default:
				throw new ArgumentOutOfRangeException("kind");
		}
		this.syncRoot = new object();
		this.startTime = DateTime.Now.ToUniversalTime();
		// Both ticks start at construction so the initialization timeout in OnTimer counts from
		// when the session was created.
		this.lastActivityTick = this.lastReceiveTick = Environment.TickCount;
		this.transport = new AsyncSocket(socket);
		this.logSourceType = logSourceType;
		this.logSourceId = logSourceId;
		this.kind = kind;
		this.localEndPoint = transport.LocalEndPoint;
		this.remoteEndPoint = transport.RemoteEndPoint;
		this.sessionId = sessionId;
		this.receiveBuffer = new BigEndianWriter();
		// Both directions start with plain codecs, which stay in place until SetSendCodec and
		// SetReceiveCodec install others.
		this.receiveCodec = new PlainPacketCodec();
		this.sendBuffer = new BigEndianWriter();
		this.sendData = new byte[0];
		this.sendCodec = new PlainPacketCodec();
		this.ignorePacket = new IgnorePacket((byte[])null);
		// Created with an infinite due time so it never fires until Start calls Change; after that
		// it ticks every 20000 ms.
		this.timer = new Timer(new TimerCallback(this.OnTimer), null, Timeout.Infinite, 20000);
		this.status = SessionStatus.Connected;
	}

	internal void SetSendCodec(ProtocolMessage codec)
	{
		this.sendCodec = codec;
	}

	internal ProtocolMessage SendCodec
	{
		get { return this.sendCodec; }
	}

	internal void SetReceiveCodec(ProtocolMessage codec)
	{
		this.receiveCodec = codec;
	}

	internal ProtocolMessage ReceiveCodec
	{
		get { return this.receiveCodec; }
	}

	/// <summary>
	/// Serializes, encodes and writes one packet under syncRoot, so packets from concurrent callers
	/// never interleave and each goes through the codec in turn. onSent runs inside the lock right
	/// after the write, before any other packet can be sent. Failures are rethrown as SshException,
	/// except socket errors on non-processing threads for packets whose ReportsSendFailure is
	/// false, which are only logged.
	/// </summary>
	internal void SendPacket(SshPacket packet, Action onSent = null)
	{
		int length = 0;
		try
		{
			SshPacketType type = packet.PacketType;

			// if we are renegotiating the keys, we must wait
			int attempt = 0;
			while (true)
			{
				// Each retry sleeps 100 ms outside the lock, so the receiving thread can finish
				// the key exchange meanwhile; after more than 300 retries, about 30 seconds, the
				// send fails.
				if (attempt > 0)
				{
					if (attempt == 1) LogMessage(LogLevel.Debug, "Pausing data transmission due to renegotiation.");
					else if (attempt > 300) throw new SshException(false, DisconnectReason.ByApplication, "Renegotiation took too long.");
					Thread.Sleep(100);
				}

				lock (this.syncRoot)
				{
					switch (this.state)
					{
						case SessionState.Started:
						case SessionState.VersionExchanged:
							// Before the channel is secured only transport and key exchange
							// packets may go out; anything in or above the authentication range is
							// refused.
							if (type >= SshPacketType.SSH_MSG_USERAUTH_REQUEST)
								throw new SshException(false, DisconnectReason.ByApplication, "Cannot send high-level protocol packet over unsecure channel.");
							break;
						case SessionState.Secured:
							// With a peer that cannot receive during re-keying, high-level packets
							// wait for the exchange to finish, while key exchange packets
							// themselves still go through.
							if (remoteCannotReceiveDuringRekey && keyExchanger != null && type >= SshPacketType.SSH_MSG_USERAUTH_REQUEST)
							{
								attempt++;
								continue;
							}
							break;
						case SessionState.Disconnecting:
							if (type != SshPacketType.SSH_MSG_DISCONNECT)
							{
								LogFormat(LogLevel.Debug, "Ignoring outgoing packet {0}.", GetPacketName(type));
								return;
							}
							break;
						case SessionState.Closed:
							LogFormat(LogLevel.Debug, "Ignoring outgoing packet {0}.", GetPacketName(type));
							return;
						default:
							throw new SshException(false, DisconnectReason.ByApplication, "Cannot send packet over channel in invalid state.");
					}

					// compose packet
					int tick = Environment.TickCount;
					// The buffer is shared by every sender, which is why composing and encoding
					// stay inside the lock.
					sendBuffer.Clear();
					((IPacketWritable)packet).Write(sendBuffer);
					length = sendBuffer.Length;
					// Plain packets of 35000 bytes or more are refused before encoding.
					if (length >= 35000)
						throw new SshException(false, DisconnectReason.ByApplication, "Outgoing packet is too long.");

					// The output array is reused and only grows, keeping 8192 bytes of room beyond
					// the plain length for what the codec adds; a 1000-byte packet needs at least
					// 9192 bytes.
					if (sendData.Length < length + 8192)
						sendData = new byte[length + 8192];

					int count = this.sendCodec.EncodeInto(this.sendBuffer.GetBuffer(), length, sendData);

					// send packet data
					this.transport.Send(sendData, 0, count);
					bytesSinceKeyExchange += length; // update transmitted data

					lastActivityTick = tick;
					// After DISCONNECT the sending half of the socket is shut down, so nothing can
					// follow it on the wire.
					if (type == SshPacketType.SSH_MSG_DISCONNECT) this.transport.Shutdown(SocketShutdown.Send);
					if (onSent != null) onSent();
				} // lock
				break;
			}

			ILogWriter log = this.logWriter;
			// Only a writer whose level is numerically at or below 10 gets per-packet trace lines,
			// which avoids building packet names otherwise.
			if (log != null && (int)log.Level <= 10)
				LogFormat(LogLevel.Verbose, "Sent packet {0} ({1} bytes).", GetPacketName(type), length);
		}
		catch (SshException ex)
		{
			// On the processing thread the error is not logged here, because DispatchPacket wraps
			// it and HandleError logs it once.
			if (Thread.CurrentThread != this.processingThread) this.LogFormat(LogLevel.Error, "Error while sending packet: {0}", ex);
			throw new SshException(ex);
		}
		catch (SocketException ex)
		{
			if (Thread.CurrentThread != this.processingThread)
			{
				int error = EndPointResolver.GetErrorCode(ex);
				// This is the code OnReceived reports as "Connection aborted."; it is logged as
				// information rather than as an error.
				if (error == 10053)
					this.LogMessage(LogLevel.Info, ex.Message);
				else
					this.LogFormat(LogLevel.Error, "Error while sending packet data: {0}", ex);

				// Packets that do not report send failures are dropped quietly once the socket
				// error is logged.
				if (!packet.ReportsSendFailure) return;

				throw new SshException(false, DisconnectReason.ConnectionLost, "Error while sending packet data.");
			}

			// On the processing thread the raw socket error propagates, for DispatchPacket to
			// wrap.
			throw;
		}
		catch (Exception ex)
		{
			if (Thread.CurrentThread != this.processingThread)
			{
				if (!packet.ReportsSendFailure)
				{
					// For packets that do not report send failures, a disposed socket means the
					// session is already closed and the packet is dropped without logging.
					if (ex is ObjectDisposedException)
						return;
				}

				this.LogFormat(LogLevel.Error, "Error while sending packet: {0}", ex);
			}
			throw new SshException(false, DisconnectReason.ByApplication, "Error while sending packet.", ex);
		}
	}

	/// <summary>
	/// Sends the version line with CR/LF but stores its bytes without the line ending, which is the
	/// form passed to key negotiation later.
	/// </summary>
	private void SendVersion()
	{
		string version = this.localVersion != null ? this.localVersion : AccessPolicy.GetVersionString();

		LogFormat(LogLevel.Debug, "Local SSH version: {0}", version);

		this.localVersionBytes = Encoding.UTF8.GetBytes(version);
		byte[] line = Encoding.UTF8.GetBytes(version + "\r\n");
		this.transport.Send(line, 0, line.Length);

		// With a deferred client version the KEXINIT goes out before the peer's version is known,
		// so CreateNameLists receives a null remote version.
		if (this.clientVersionDeferred) StartKeyExchange();
	}

	/// <summary>
	/// Ensures at least required unread bytes will be available, then continues processing. If
	/// enough bytes are already buffered, processing is queued to the thread pool instead of
	/// recursing on this stack. Otherwise it compacts the buffer, enlarges it, and starts an
	/// asynchronous read into the free space after Length, with the current position and length
	/// saved in a SendProgress.
	/// </summary>
	private void ReceiveMore(int required)
	{
		SendProgress progress = new SendProgress();
		progress.Session = this;
		progress.RequiredCount = required;
		progress.Length = this.receiveBuffer.Length;
		progress.Position = this.receiveBuffer.Position;

		if (progress.Length - progress.Position >= progress.RequiredCount)
		{
			ThreadPoolQueue.QueueWork(new WaitCallback(this.ProcessQueued));
			return;
		}

		if (progress.Position > 0)
		{
			// move unprocessed data to the beginning of the buffer
			if (progress.Length == progress.Position)
			{
				this.receiveBuffer.Clear();
				progress.Length = 0; progress.Position = 0;
			}
			else if (progress.Position > 36000)
			{
				this.receiveBuffer.Discard(progress.Position);
				progress.Length = this.receiveBuffer.Length;
				progress.Position = 0;
			}
		}

		// change buffer size
		this.receiveBuffer.EnsureCapacity(progress.Position + progress.RequiredCount);

		byte[] buffer = this.receiveBuffer.GetBuffer();
		this.transport.ReceiveAsync(buffer, progress.Length, buffer.Length - progress.Length, new Action<SocketException, int>(progress.OnSendCompleted));
	}

	/// <summary>
	/// Handles one read completion; start and end are the position and length saved before the
	/// read. Known socket errors and a zero-byte read close the session without an error; other
	/// socket errors reach HandleError.
	/// </summary>
	private void OnReceived(int start, int end, int required, int count, SocketException error)
	{
		try
		{
			if (error != null)
			{
				int num = EndPointResolver.GetErrorCode(error);

				string text;
				switch (num)
				{
					case 995:
					case 10053:
						text = "Connection aborted.";
						break;
					case 10004:
						text = "Connection terminated.";
						break;
					case 10058:
						text = "Connection already closed.";
						break;
					case 10054:
						text = "Connection reset by peer.";
						break;
					case 10060:
						text = "Connection timed out.";
						break;
					default:
						throw error;
				}

				this.LogMessage(LogLevel.Info, text);
				CloseSession(null);
				return;
			}

			if (count == 0)
			{
				this.LogMessage(LogLevel.Info, "Connection closed by the remote host.");
				CloseSession(null);
				return;
			}

			// Raw received bytes count toward the re-key byte limit only while the channel is
			// secured.
			if (this.state == SessionState.Secured)
				bytesSinceKeyExchange += count;

			end += count;
			this.receiveBuffer.Length = end;
			// With start 0, end 3, required 5 and 1 byte read, end becomes 4 and 4 - 0 < 5, so
			// another read is started before anything is processed.
			if (end - start < required)
			{
				ReceiveMore(required);
				return;
			}

			ProcessReceived();
		}
		catch (Exception ex)
		{
			this.HandleError(ex);
		}
	}

	private void ProcessQueued(object queueState)
	{
		try
		{
			ProcessReceived();
		}
		catch (Exception ex)
		{
			this.HandleError(ex);
		}
	}

	/// <summary>
	/// Logs the error at a level chosen by its kind, disconnect versus other SshException versus
	/// anything else, then always closes the session, even if logging throws.
	/// </summary>
	private void HandleError(Exception error)
	{
		try
		{
			SshException ex = error as SshException;
			if (ex == null)
			{
				this.LogFormat(LogLevel.Error, "Error while processing packet: {0}", error);
			}
			else if (ex.IsDisconnect)
			{
				// connection terminated normally
				this.LogMessage(LogLevel.Info, error.Message);
			}
			else
			{
				this.LogFormat(LogLevel.Error, "{0} Error: {1}", error.Message, error);
			}
		}
		catch
		{
			// no-op
		}

		CloseSession(error);
	}

	/// <summary>
	/// Scans for an LF-terminated line. Lines that do not start with "SSH-", and lines of four or
	/// fewer characters before the LF, are dropped and reading continues, so text before the
	/// version line is skipped. If no LF has arrived yet, one more byte than is buffered is
	/// requested.
	/// </summary>
	private void ProcessVersion()
	{
		int index = 0;
		bool found = false;
		while (index < this.receiveBuffer.Length)
		{
			if (this.receiveBuffer.GetBuffer()[index] == 10)
			{
				found = true;
				break;
			}
			index++;
		}

		if (!found)
		{
			ReceiveMore(this.receiveBuffer.Length + 1);
			return;
		}

		string line = null;
		byte[] lineBytes = null;
		found = false;
		if (index > 3)
		{
			int end = index;
			// A trailing CR is excluded from the stored version bytes, so both CR/LF and bare LF
			// endings are accepted.
			if (this.receiveBuffer.GetBuffer()[end - 1] == 13)
				end--;

			lineBytes = this.receiveBuffer.ReadBytes(end);
			line = CodePageProvider.GetString(Encoding.UTF8, lineBytes, 0, end);
			if (line.StartsWith("SSH-"))
			{
				// Skips the line ending that remains after the version bytes: one byte for LF, two
				// for CR/LF.
				this.receiveBuffer.Skip(index + 1 - end);
				found = true;
			}
		}

		if (!found)
		{
			this.receiveBuffer.Discard(index + 1);
			ReceiveMore(this.receiveBuffer.Length + 1);
			return;
		}

		this.remoteVersionBytes = lineBytes;
		string version = line;
		LogFormat(LogLevel.Debug, "Remote SSH version: {0}", version);
		this.state = SessionState.VersionExchanged;

		if (!version.StartsWith("SSH-1.99") && !version.StartsWith("SSH-2."))
			throw new SshException(true, DisconnectReason.ProtocolVersionNotSupported, "Unsupported protocol version.");

		// The software version follows the second dash: for "SSH-2.0-Name_1.0" the dash at 7 gives
		// start 8 and RemoteVersion "Name_1.0". A missing dash gives start 0 and a trailing dash
		// gives start equal to the length, and both are rejected.
		int start = version.IndexOf('-', 4) + 1;
		if (start < 4 || start >= version.Length)
			throw new SshException(true, DisconnectReason.ProtocolError, "Invalid welcome message.");

		this.remoteVersion = version.Substring(start);
		if (this.remoteVersion.Length == 0)
			throw new SshException(true, DisconnectReason.ProtocolError, "Invalid welcome message.");

		if (this.remoteVersion.StartsWith("JSCH-0.1.", StringComparison.Ordinal) || this.remoteVersion.StartsWith("Renci.SshNet.SshClient.0.0.1", StringComparison.Ordinal))
		{
			LogMessage(LogLevel.Debug, "Client is unable to receive data during renegotiation.");
			this.remoteCannotReceiveDuringRekey = true;
		}
		else if (this.remoteVersion.StartsWith("OpenSSH_4.", StringComparison.Ordinal) || this.remoteVersion.StartsWith("OpenSSH_5.", StringComparison.Ordinal) || this.remoteVersion.StartsWith("Sun_SSH_1.", StringComparison.Ordinal))
		{
			this.rekeyDisabled = true;
		}

		// Both sides start their key exchange right after the version exchange, and the next read
		// asks for one packet header from the current codec.
		StartKeyExchange();
		ReceiveMore(this.receiveCodec.ExtraLength);
	}

	/// <summary>
	/// Only one Start is allowed per session. On failure the session is closed and the timer
	/// disposed; socket errors are wrapped in SshException, other errors are rethrown unchanged.
	/// </summary>
	public void Start()
	{
		lock (this.syncRoot)
		{
			if (this.state != SessionState.Idle)
				throw new InvalidOperationException("Session has already been started.");
		}

		try
		{
			this.state = SessionState.Started;
			SendVersion();
			this.timer.Change(20000, 20000);
			ReceiveMore(1);
		}
		catch (Exception ex)
		{
			this.status = SessionStatus.Closed;
			this.state = SessionState.Closed;
			this.transport.Close();
			this.timer.Dispose();
			if (!(ex is SocketException)) throw;
			throw new SshException(false, DisconnectReason.ByApplication, "Session initialization failure.", ex);
		}
	}

	/// <summary>
	/// Processes at most one packet per call and then asks ReceiveMore for the next header, which
	/// either reads more or queues another call. In the Started state the buffer still holds the
	/// version line, so ProcessVersion runs instead.
	/// </summary>
	private void ProcessReceived()
	{
		switch (this.state)
		{
			case SessionState.Started:
				ProcessVersion();
				return;
			case SessionState.Closed:
				this.LogMessage(LogLevel.Info, "Session closed.");
				return;
		}

		byte[] buffer = this.receiveBuffer.GetBuffer();
		int offset = this.receiveBuffer.Position;

		if (this.packetLength == 0)
		{
			// read packet length
			int read = this.receiveCodec.Decode(buffer, offset, this.receiveCodec.ExtraLength);
			this.packetLength = this.receiveCodec.Encode(buffer, offset, read);
			// Lengths above 131072 or below the header size are protocol errors.
			if (this.packetLength > 131072)
				throw new SshException(true, DisconnectReason.ProtocolError, StringFormatter.Format("Packet is too long ({0} bytes).", new object[] { this.packetLength }));
			if (this.packetLength < this.receiveCodec.ExtraLength)
				throw new SshException(true, DisconnectReason.ProtocolError, StringFormatter.Format("Packet is too short ({0} bytes).", new object[] { this.packetLength }));
		}

		// check the buffer
		if (this.packetLength > this.receiveBuffer.Length - this.receiveBuffer.Position)
		{
			this.ReceiveMore(this.packetLength);
			return;
		}

		byte[] data;
		int length = this.receiveCodec.DecodeSegment(new ArraySegment<byte>(buffer, offset, this.packetLength), out data);
		int sequence = this.receiveCodec.SequenceNumber;

		// mark the data as read
		this.receiveBuffer.Skip(this.packetLength);
		bool keepOpen = this.DispatchPacket(data, length, sequence);
		this.packetLength = 0;

		if (keepOpen)
		{
			ReceiveMore(this.receiveCodec.ExtraLength);
			return;
		}

		// disconnect message received
		this.LogMessage(LogLevel.Info, "Connection close requested.");
		CloseSession(null);
	}

	/// <summary>
	/// Routes a decoded payload by its first byte divided by ten: groups 0 to 2 go to transport
	/// handling, 3 and 4 to the key exchanger, 5 to 7 to the authenticator, and the rest to the
	/// service. A type of 34, for example, is group 3. Returns false only when the connection
	/// should close.
	/// </summary>
	private bool DispatchPacket(byte[] data, int length, int sequence)
	{
		int tick = Environment.TickCount;
		this.lastActivityTick = tick;

		// get packet
		BigEndianWriter packet = new BigEndianWriter(data, 0, length);
		SshPacketType type = (SshPacketType)packet.ReadByte();

		if (type == SshPacketType.SSH_MSG_DISCONNECT)
		{
			this.status = SessionStatus.Disconnecting;
			// The state changes before handling so that SendPacket will pass only the reply
			// DISCONNECT after this.
			this.state = SessionState.Disconnecting;
		}
		else if (type == SshPacketType.SSH_MSG_CHANNEL_DATA || type == SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA)
		{
			// Only channel data refreshes the receive tick, so other traffic does not count as
			// activity for the receive-based idle timeout.
			this.lastReceiveTick = tick;
		}

		// write log
		ILogWriter log = this.logWriter;
		if (log != null && (int)log.Level <= 10)
		{
			LogFormat(LogLevel.Verbose, "Received packet {0} ({1} bytes).", GetPacketName(type), length);
			// Below 10 the raw payload bytes are written too, at level 0.
			if ((int)log.Level < 10)
				log.Write((LogLevel)0, this.logSourceType, this.logSourceId, "SSH", "Received packet data:", packet.GetBuffer(), 0, packet.Length);
		}

		int group = (int)type / 10;
		this.processingThread = Thread.CurrentThread;

		// process packet
		try
		{
			switch (group)
			{
				// transport protocol
				case 0:
				case 1:
				case 2:
					return this.ProcessTransportPacket(type, packet, sequence);

				// key exchange
				case 3:
				case 4:
					{
						if (this.keyExchanger == null) throw new SshException(true, DisconnectReason.ProtocolError, "No negotiation in progress.");
						this.keyExchanger.ProcessKexPacket(type, packet);
						return true;
					}

				// authentication
				case 5:
				case 6:
				case 7:
					{
						if (this.authenticator == null) throw new SshException(true, DisconnectReason.ProtocolError, "No authentication in progress.");
						// Authentication packets are refused while a key exchange is running.
						if (this.keyExchanger != null) throw new SshException(true, DisconnectReason.ProtocolError, "Authentication protocol packet received while negotiation was in progress.");
						// HandlePacket returning false means authentication has finished and the
						// service can be created.
						if (!this.authenticator.HandlePacket(type, packet)) OnAuthenticationFinished();
						return true;
					}

				// service protocol
				default:
					{
						if (this.service == null)
						{
							// Before a service exists, unknown type numbers get an UNIMPLEMENTED
							// reply with the packet's sequence number, while known types are a
							// protocol error.
							if (!Enum.IsDefined(typeof(SshPacketType), type))
							{
								SendPacket(new UnimplementedPacket(sequence), null);
								return true;
							}

							throw new SshException(true, DisconnectReason.ProtocolError, "Received packet " + ((int)type).ToString() + " but no service started yet.");
						}

						this.service.ProcessPacket(type, packet, sequence);
						return true;
					}
			}
		}
		catch (Exception ex)
		{
			string text = StringFormatter.Format("Error while processing packet {0}.", new object[] { GetPacketName(type) });
			SshException ex2 = ex as SshException;
			// Non-SSH errors become protocol errors; errors flagged Recoverable are rewrapped as
			// they are; any others keep their reason and get the packet name in front of their
			// message.
			if (ex2 == null)
				throw new SshException(false, DisconnectReason.ProtocolError, text, ex);

			if (ex2.Recoverable)
				throw new SshException(ex2);

			throw new SshException(false, ex2.Reason, text + " " + ex2.Message, ex2);
		}
		finally
		{
			this.processingThread = null;
		}
	}

	/// <summary>
	/// Handles groups 0 to 2. Returns false only for DISCONNECT, after replying with our own
	/// DISCONNECT, whose socket errors are ignored.
	/// </summary>
	private bool ProcessTransportPacket(SshPacketType type, BigEndianWriter packet, int sequence)
	{
		switch (type)
		{
			case SshPacketType.SSH_MSG_DISCONNECT:
				this.status = SessionStatus.Disconnecting;
				this.state = SessionState.Disconnecting;
				new DisconnectPacket(packet);
				try
				{
					SendDisconnect("Disconnect requested by the remote side.", DisconnectReason.ByApplication);
				}
				catch (SocketException)
				{
					// no-op
				}

				return false;

			// SSH_MSG_IGNORE
			case SshPacketType.SSH_MSG_IGNORE:
				break;

			// SSH_MSG_UNIMPLEMENTED
			case SshPacketType.SSH_MSG_UNIMPLEMENTED:
				new UnimplementedPacket(packet);
				throw new SshException(false, DisconnectReason.ByApplication, "Not implemented by the remote end.");

			// SSH_MSG_DEBUG
			case SshPacketType.SSH_MSG_DEBUG:
				// IGNORE and DEBUG packets are parsed and then dropped.
				new DebugPacket(packet);
				break;

			// SSH_MSG_SERVICE_REQUEST
			case SshPacketType.SSH_MSG_SERVICE_REQUEST:
				{
					// Only a server accepts a service request, only after the channel is secured,
					// only once, and only for "ssh-userauth", which is echoed back in the accept
					// packet.
					if (this.kind != ChannelDefaults.Server) throw new SshException(true, DisconnectReason.ProtocolError, "Only the client can initiate an authentication.");
					if (this.state != SessionState.Secured) throw new SshException(true, DisconnectReason.ByApplication, "Authentication is only allowed over a secure channel.");
					if (this.authenticator != null) throw new SshException(true, DisconnectReason.ProtocolError, "Authentication is already in progress.");

					ServiceRequestPacket request = new ServiceRequestPacket(packet);
					if (request.ServiceName != "ssh-userauth") throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Requested service not supported.");

					this.LogMessage(LogLevel.Debug, "Performing authentication.");
					this.authenticator = this.CreateAuthenticator();
					this.authenticator.Reset();

					// acknowledge service request
					ServiceAcceptPacket accept = new ServiceAcceptPacket(request.ServiceName);
					this.SendPacket(accept, null);
				}
				break;

			// SSH_MSG_SERVICE_ACCEPT
			case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
				{
					if (this.authenticator == null) throw new SshException(true, DisconnectReason.ProtocolError, "No authentication in progress.");
					this.authenticator.HandlePacket(type, packet);
				}
				break;

			// SSH_MSG_KEXINIT
			case SshPacketType.SSH_MSG_KEXINIT:
				// The peer's KEXINIT either starts a re-key or answers ours. NegotiateCipher sends
				// our KEXINIT first if we have not, and a second KEXINIT before NEWKEYS clears
				// remoteKexInit is an error.
				if (this.remoteKexInit != null) throw new SshException(true, DisconnectReason.ProtocolError, "Key exchange is already in progress.");
				this.remoteKexInit = new KexInitPacket(packet);
				this.cipher = this.NegotiateCipher();
				break;

			case SshPacketType.SSH_MSG_NEWKEYS:
				if (this.keyExchanger == null) throw new SshException(true, DisconnectReason.ProtocolError, "No negotiation in progress.");
				this.keyExchanger.ProcessKexPacket(type, packet);
				// NEWKEYS completes the exchange, which switches the session to Secured.
				this.OnKeyExchangeFinished();
				break;

			// unknown
			default:
				{
					this.SendPacket(new UnimplementedPacket(sequence), null);
					break;
				}
		}

		return true;
	}

	/// <summary>
	/// Does nothing if an exchange is already running. The exchanger is stored only after the
	/// KEXINIT is sent, so that send does not meet the re-key wait in SendPacket.
	/// </summary>
	public void StartKeyExchange()
	{
		lock (this.syncRoot)
		{
			if (this.keyExchanger != null) return;

			LogMessage(LogLevel.Debug, "Performing algorithm negotiation and key exchange.");
			this.status = SessionStatus.Negotiating;
			KeyExchanger exchanger = CreateKeyExchange();
			this.localKexInit = exchanger.CreateNameLists(this.remoteVersion);
			SendPacket(this.localKexInit, null);
			this.bytesSinceKeyExchange = 0;
			this.keyExchanger = exchanger;
		}
	}

	private SshCipher NegotiateCipher()
	{
		StartKeyExchange();
		// Runs only after both KEXINIT packets and both version strings are known; the order of
		// arguments is local first, then remote.
		return this.keyExchanger.NegotiateAlgorithms(this.localVersionBytes, this.remoteVersionBytes, this.localKexInit, this.remoteKexInit);
	}

	private void OnKeyExchangeFinished()
	{
		lock (this.syncRoot)
		{
			// After a re-key the state is reset, but the first session identifier is kept.
			if (this.sessionIdentifier == null) this.sessionIdentifier = this.keyExchanger.SessionId;
			this.keyExchanger = null;
			this.remoteKexInit = null;
			this.localKexInit = null;
			this.state = SessionState.Secured;
			this.lastKeyExchangeTick = Environment.TickCount;
			this.bytesSinceKeyExchange = 0;
		}

		LogMessage(LogLevel.Debug, "Key exchange finished.");
		// If a service already exists this was a re-key and the session returns to Established;
		// otherwise it is the first exchange and authentication starts.
		if (this.service != null)
		{
			this.status = SessionStatus.Established;
			return;
		}

		this.status = SessionStatus.Authenticating;
		try
		{
			EventHandler handler = this.Initialized;
			if (handler != null) handler(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			LogFormat(LogLevel.Error, "Error while raising 'Initialized' event: {0}", ex);
		}

		// On a server the authenticator is created later, when the client's service request
		// arrives.
		if (this.kind != ChannelDefaults.Client) return;
		if (this.authenticator != null) return;

		this.authenticator = CreateAuthenticator();
		this.authenticator.Reset();
	}

	private void OnAuthenticationFinished()
	{
		string methodName;
		lock (this.syncRoot)
		{
			// The authenticator is cleared under the lock, so later authentication packets are
			// rejected by DispatchPacket.
			methodName = this.authenticator.MethodName;
			this.service = this.authenticator.CreateState();
			this.authenticator = null;
		}

		if (this.kind == ChannelDefaults.Server)
			LogFormat(LogLevel.Debug, "Authenticated as '{0}' for '{1}'.", methodName, this.service.Name);
		else
			LogFormat(LogLevel.Debug, "Authentication for '{0}' succeeded.", this.service.Name);

		this.status = SessionStatus.Established;
		// The status becomes Established before the service is initialized and the Authenticated
		// event is raised.
		this.service.Initialize(this);

		try
		{
			EventHandler handler = this.Authenticated;
			if (handler != null) handler(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			LogFormat(LogLevel.Error, "Error while raising 'Authenticated' event: {0}", ex);
		}
	}

	/// <summary>
	/// Runs every 20 seconds, so each limit can be exceeded by up to one period; with
	/// keepAliveSeconds 60, for example, a keep-alive goes out on the first tick at which at least
	/// 60 seconds have passed. At most one action runs per tick, chosen in the order below.
	/// </summary>
	private void OnTimer(object timerState)
	{
		int tick = Environment.TickCount, idle = (tick - this.lastActivityTick) / 1000;

		// session initialization timeout
		if (this.state == SessionState.Started)
		{
			// A session still waiting for the peer's version is closed after 30 seconds without
			// activity.
			if (idle >= 30)
			{
				LogFormat(LogLevel.Info, "Session initialization timed out after {0} seconds of inactivity.", idle);
				this.SendDisconnect("Session initialization timed out.", DisconnectReason.ByApplication);
			}
			return;
		}

		// key re-exchange timeout
		if (this.keyExchanger != null)
		{
			// re-exchange timed out, close connection
			if (idle >= 120)
			{
				LogFormat(LogLevel.Info, "Key exchange timed out after {0} seconds of inactivity.", idle);
				SendDisconnect("Key exchange timed out.", DisconnectReason.KeyExchangeFailed);
			}
			return;
		}

		int elapsed = (tick - this.lastKeyExchangeTick) / 1000;
		if (this.service == null)
		{
			// authentication timed out
			if (this.authTimeoutSeconds < 10 || elapsed < this.authTimeoutSeconds)
				return;

			LogFormat(LogLevel.Info, "Closing session because of incomplete authentication after {0} seconds.", elapsed);
			SendDisconnect("Closing session because of incomplete authentication.", DisconnectReason.ByApplication);
			return;
		}

		// user idle timeout
		if (this.idleTimeoutSeconds >= 10)
		{
			// With UseReceiveIdleTimeout, only incoming channel data counts as activity; otherwise
			// any packet either way does.
			int inactive = this.useReceiveIdleTimeout ? (tick - this.lastReceiveTick) / 1000 : idle;
			if (inactive >= this.idleTimeoutSeconds)
			{
				LogFormat(LogLevel.Info, "Closing session because of inactivity after {0} seconds.", idle);
				SendDisconnect("Closing session because of inactivity.", DisconnectReason.ByApplication);
				return;
			}
		}

		// forced key re-exchange
		if (!this.rekeyDisabled)
		{
			// A re-key starts when the interval (at least 10 seconds) has passed since the last
			// one, or when the byte count reaches a positive limit, unless the peer's version
			// disabled re-keying.
			if ((this.rekeyIntervalSeconds >= 10 && elapsed >= this.rekeyIntervalSeconds) || (this.rekeyByteLimit > 0 && this.bytesSinceKeyExchange >= this.rekeyByteLimit))
			{
				StartKeyExchange();
				return;
			}
		}

		if (this.keepAliveSeconds >= 10 && idle >= this.keepAliveSeconds)
		{
			this.LogMessage(LogLevel.Debug, "Sending keep-alive packet.");

			// send an SSH_MSG_IGNORE packet to indicate that we want to keep the connection alive
			this.SendPacket(new IgnorePacket(ConfigWarnings.GetRandomBytes(4)), null);
		}
	}

	public void Disconnect()
	{
		lock (this.syncRoot)
		{
			SendDisconnect("Session closed.", DisconnectReason.ByApplication);
		}
	}

	/// <summary>
	/// Marks the session closed and closes the socket under the lock, then completes the service
	/// outside it.
	/// </summary>
	public void Dispose()
	{
		lock (this.syncRoot)
		{
			this.status = SessionStatus.Closed;
			this.state = SessionState.Closed;
			try { this.transport.Close(); }
			catch (ObjectDisposedException) { }
		}
		if (this.service != null) this.service.Complete();
	}

	/// <summary>
	/// What is sent depends on the state: in Idle the message goes out as raw ASCII text, in
	/// Started nothing is sent, and in VersionExchanged, Secured or Disconnecting a DISCONNECT
	/// packet is sent. It then calls Dispose, unless a socket error other than the aborted code
	/// propagates first.
	/// </summary>
	private void SendDisconnect(string message, DisconnectReason reason)
	{
		if (this.state != SessionState.Closed)
		{
			try
			{
				SessionState current = this.state;
				if (current != SessionState.Idle)
				{
					if (current == SessionState.VersionExchanged || current == SessionState.Secured || current == SessionState.Disconnecting)
					{
						DisconnectPacket packet = new DisconnectPacket(reason, message);
						SendPacket(packet, null);
					}
				}
				else
				{
					byte[] bytes = Encoding.ASCII.GetBytes(message);
					this.transport.Send(bytes, 0, bytes.Length);
				}
			}
			catch (ObjectDisposedException)
			{
				this.LogMessage(LogLevel.Debug, "Disconnect message not sent, session already closed.");
			}
			catch (SocketException ex)
			{
				int error = EndPointResolver.GetErrorCode(ex);
				if (error != 10053) throw new SocketException(error);
				this.LogMessage(LogLevel.Debug, "Disconnect message not sent, session already closed.");
			}
		}
		this.Dispose();
	}

	/// <summary>
	/// Tears the session down after a read failure, a peer close or a processing error, and never
	/// throws. It sends a DISCONNECT for Recoverable SshExceptions (with their message and reason)
	/// and for errors that are not socket errors, then closes the socket, stops the timer,
	/// completes the service, and raises Closed with the error, or null for a normal close.
	/// </summary>
	private void CloseSession(Exception error)
	{
		KeyExchangeMethod item = null;
		try
		{
			SshException ex = error as SshException;
			try
			{
				if (error != null)
				{
					if (ex != null && ex.Recoverable)
						this.SendDisconnect(ex.Message, ex.Reason);
					else if (!(error is SocketException))
						this.SendDisconnect("Internal server error.", DisconnectReason.ByApplication);
				}
			}
			catch
			{
			}

			try
			{
				lock (this.syncRoot)
				{
					// mark as closed
					this.status = SessionStatus.Closed;
					this.state = SessionState.Closed;

					// close socket
					this.transport.Close();

					// stop timer
					this.timer.Dispose();

					item = this.service;
				}
				if (item != null) item.Complete();
			}
			catch (Exception closeError)
			{
				LogMessage(LogLevel.Error, closeError.Message);
			}

			// notify listeners of disconnected state
			try
			{
				EventHandler<ValueEventArgs<Exception>> handler = this.Closed;
				if (handler != null) handler(this, new ValueEventArgs<Exception>(error));
			}
			catch (Exception eventError)
			{
				LogFormat(LogLevel.Error, "Error while raising 'Closed' event: {0}", eventError);
			}
		}
		catch
		{
			// no-op
		}
	}

	/// <summary>
	/// Carries the buffer position, length and required count from ReceiveMore to the read
	/// completion, which hands them to OnReceived with the byte count or error.
	/// </summary>
	private sealed class SendProgress
	{
		public ChannelBase4 Session;
		public int Position;
		public int Length;
		public int RequiredCount;

		internal void OnSendCompleted(SocketException error, int count)
		{
			this.Session.OnReceived(this.Position, this.Length, this.RequiredCount, count, error);
		}
	}
}
