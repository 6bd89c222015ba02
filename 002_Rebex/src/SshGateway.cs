/*
 * Server-side SSH pieces: a session that picks a key exchange by its negotiated name and opens the
 * "ssh-connection" service, an exception that carries disconnect details, a channel that relays
 * bytes between a TCP socket and an SSH channel, and the user-authentication packets.
 * ServerSession takes its algorithms and authenticator from an AuthenticatorFactory.
 * DirectTcpipChannel must get Initialize and then Start2. After that, data from the socket flows
 * through an async receive loop and data from the client goes out through synchronous sends. Both
 * paths end in one Shutdown that runs its cleanup only once.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Connection context fixed to the server role. Key exchange, authentication and service opening
/// all go through the shared provider.
/// </summary>
internal class ServerSession : ConnectionContext {

	/// <summary>
	/// Supplies algorithm sets for each key exchange and is handed to every authenticator this
	/// session creates.
	/// </summary>
	readonly AuthenticatorFactory provider;

	public int MaxAttempts { get; set; }
	/// <summary>
	/// Passed as the banner to each authenticator built in CreateHandler.
	/// </summary>
	public string Label { get; set; }

	/// <summary>
	/// Throws ArgumentNullException when socket or provider is null. The endpoint role is always
	/// Server.
	/// </summary>
	internal ServerSession(Socket socket, Type socketType, int localChannelWindowSize, int maxPacketSize, AuthenticatorFactory provider) : base(socket, socketType, localChannelWindowSize, maxPacketSize, EndpointRole.Server) {
		if (socket == null) throw new ArgumentNullException(nameof(socket));
		if (provider == null) throw new ArgumentNullException(nameof(provider));
		this.provider = provider;
	}

	/// <summary>
	/// Asks the provider for algorithms on each call instead of caching them.
	/// </summary>
	internal override KeyExchangeSession CreateChannel() => new KeyExchangeSession(provider.GetAlgorithms(), this, EndpointRole.Server);
	/// <summary>
	/// Looks up the host key before matching the name, so a missing key fails with a ByApplication
	/// disconnect even when the name is unknown. A name with no matching case returns null.
	/// </summary>
	internal override KeyExchangeBase CreateKeyExchange(string name, string hostKeyAlgorithm) {
		var algorithms = provider.GetAlgorithms();
		var hostKey = algorithms.GetHostKey(hostKeyAlgorithm);
		if (hostKey == null) throw new SshException2(false, DisconnectReason.ByApplication, "Server key not found.");
		switch (name) {
			// Each curve is passed as an OID string plus its size in bits.
			case "ecdh-sha2-nistp256": return new EcdhKeyExchange3(this, algorithms, hostKey, "1.2.840.10045.3.1.7", 256);
			case "ecdh-sha2-nistp384": return new EcdhKeyExchange3(this, algorithms, hostKey, "1.3.132.0.34", 384);
			case "ecdh-sha2-nistp521": return new EcdhKeyExchange3(this, algorithms, hostKey, "1.3.132.0.35", 521);
			case "curve25519-sha256":
			case "curve25519-sha256@libssh.org": return new EcdhKeyExchange3(this, algorithms, hostKey, "1.3.101.110", 256);
			// Both group-exchange names get the same object with no fixed group number.
			case "diffie-hellman-group-exchange-sha256":
			case "diffie-hellman-group-exchange-sha1": return new DiffieHellmanKeyExchange(this, algorithms, hostKey);
			// Fixed-group names pass a group number to the constructor, and the sha1 and sha256
			// variants of group 14 share it.
			case "diffie-hellman-group1-sha1": return new DiffieHellmanKeyExchange(this, algorithms, hostKey, 2);
			case "diffie-hellman-group14-sha1":
			case "diffie-hellman-group14-sha256": return new DiffieHellmanKeyExchange(this, algorithms, hostKey, 14);
			case "diffie-hellman-group15-sha512": return new DiffieHellmanKeyExchange(this, algorithms, hostKey, 15);
			case "diffie-hellman-group16-sha512": return new DiffieHellmanKeyExchange(this, algorithms, hostKey, 16);
			case "diffie-hellman-group17-sha512": return new DiffieHellmanKeyExchange(this, algorithms, hostKey, 17);
			case "diffie-hellman-group18-sha512": return new DiffieHellmanKeyExchange(this, algorithms, hostKey, 18);
		}
		return null;
	}

	/// <summary>
	/// Builds a new authenticator on each call and copies the current Label into it as its banner.
	/// </summary>
	internal override UserAuthenticator CreateHandler() {
		var authenticator = new UserAuthClient(this, provider, null);
		authenticator.SetBanner(Label);
		return authenticator;
	}

	/// <summary>
	/// Only "ssh-connection" is accepted. Any other name throws with IsRetryable true and
	/// ServiceNotAvailable.
	/// </summary>
	internal MessageHandlerBase OpenService(string serviceName, AuthResult result) {
		if (serviceName != "ssh-connection") throw new SshException2(true, DisconnectReason.ServiceNotAvailable, "Service not supported by the server.");
		return new ConnectionService(result);
	}
}


/// <summary>
/// IsRetryable, IsFatal and ErrorCode travel with the message so the code that catches it can
/// choose a disconnect reason.
/// </summary>
internal class SshException2 : Exception {

	public bool IsRetryable { get; }
	public bool IsFatal { get; }
	public DisconnectReason ErrorCode { get; }

	/// <summary>
	/// Copies all three flags from ex and keeps ex as the inner exception.
	/// </summary>
	public SshException2(SshException2 ex) : this(ex.IsRetryable, ex.ErrorCode, ex.Message, innerException: ex) => IsFatal = ex.IsFatal;

	/// <summary>
	/// IsFatal stays false through this overload.
	/// </summary>
	public SshException2(bool isRetryable, DisconnectReason errorCode, string message) : this(isRetryable, errorCode, message, null) {
	}

	public SshException2(bool isRetryable, bool isFatal, DisconnectReason errorCode, string message) : this(isRetryable, errorCode, message, null) => IsFatal = isFatal;

	public SshException2(bool isRetryable, DisconnectReason errorCode, string message, Exception innerException) : base(message, innerException) {
		IsRetryable = isRetryable;
		ErrorCode = errorCode;
	}
}


internal class DirectTcpipChannel : ChannelResult {

	/// <summary>
	/// 64 KiB is both the receive buffer length and the window size reported to the channel.
	/// </summary>
	const int ReadBufferSize = 65536;

	readonly int channelNumber;
	readonly ILogWriter _log;
	/// <summary>
	/// Guards only the one-time switch of terminated inside Shutdown.
	/// </summary>
	readonly object stateLock;
	readonly Socket socket;
	ChannelSession link;
	byte[] readBuffer;
	/// <summary>
	/// Volatile because the send and receive loops read it without the lock on other threads.
	/// </summary>
	volatile bool terminated;

	/// <summary>
	/// Raised once per channel, with the failure or null for a normal close.
	/// </summary>
	public event EventHandler<ValueEventArgs<Exception>> Closed;


	public DirectTcpipChannel(Socket socket, int channelNumber, ILogWriter log) {
		this.channelNumber = channelNumber;
		this.socket = socket;
		_log = log;
		stateLock = new object();
	}

	/// <summary>
	/// Writes only when a log writer exists and its level is at or below the message's level.
	/// </summary>
	void Log(LogLevel type, string text, params object[] parameters) {
		if (_log != null && _log.Level <= type) _log.Write(type, typeof(TunnelingModule), channelNumber, "Tunnel", StringFormatter.Format(text, parameters));
	}

	int ChannelResult.WindowSize => ReadBufferSize;
	string ChannelResult.ChannelType => "direct-tcpip";
	/// <summary>
	/// Half-closes the socket's send side, so the remote server sees end of data while replies can
	/// still be received.
	/// </summary>
	void ChannelResult.CloseOutput() {
		try {
			socket.Shutdown(SocketShutdown.Send);
			Log(LogLevel.Debug, "Tunnel closed by the client.");
		} catch (Exception ex) {
			Shutdown(ex);
		}
	}

	/// <summary>
	/// A second call throws. The read buffer is allocated here, so Start2 depends on this running
	/// first.
	/// </summary>
	void ChannelResult.Initialize(ChannelSession l, string info) {
		var l2 = link;
		if (l2 != null) throw new InvalidOperationException("Already initialized.");
		link = l;
		Log(LogLevel.Debug, "Tunnel initialized.");
		readBuffer = new byte[ReadBufferSize];
	}

	/// <summary>
	/// Send may take fewer bytes than asked. With count 100 and a first send of 60, offset moves on
	/// by 60 and the loop sends the last 40.
	/// </summary>
	void ChannelResult.SendData(byte[] buffer, int offset, int count) {
		if (!terminated) {
			if (!socket.Connected) {
				Shutdown(null);
				return;
			}
			if (count > 0) Log(LogLevel.Debug, "Passing {0} bytes of data from the client to the remote server.", count);
			try {
				while (count > 0) {
					if (terminated) return;
					var sent = socket.Send(buffer, offset, count, SocketFlags.None);
					count -= sent;
					offset += sent;
					Log(LogLevel.Verbose, "{0} bytes of data sent from the client to the remote server.", sent);
				}
			} catch (Exception ex) {
				Shutdown(ex);
			}
		}
	}

	void ChannelResult.HandleRequest(string terminalName, int character, int row) {
	}

	void ChannelResult.Abort() => Shutdown(null);

	/// <summary>
	/// The first caller sets terminated under the lock and later callers return at once. Cleanup
	/// then closes the socket, closes the link, raises Closed and logs.
	/// </summary>
	public void Shutdown(Exception exception) {
		var lockWasTaken = false;
		try {
			Monitor.Enter(stateLock, ref lockWasTaken);
			if (terminated) return;
			terminated = true;
		} finally {
			if (lockWasTaken) Monitor.Exit(stateLock);
		}
		try {
			socket.Close();
		} catch { }
		try {
			link.Close(null);
		} catch (Exception ex) {
			Log(LogLevel.Error, "Error when closing channel: {0}", ex);
		}
		// An ObjectDisposedException is reported as a normal close (null), such as a pending
		// receive failing once the socket is closed.
		if (exception is ObjectDisposedException) exception = null;
		// Copying the event to a local lets the null check and the call see the same delegate.
		var handler = Closed;
		if (handler != null) handler.Invoke(this, new ValueEventArgs<Exception>(exception));
		Log(LogLevel.Debug, "Shutting down tunnel.");
	}

	/// <summary>
	/// Throws if Initialize has not set the link, and otherwise starts the receive loop.
	/// </summary>
	void ChannelResult.Start2() {
		var link = this.link;
		if (link == null) throw new InvalidOperationException("Not initialized.");
		Log(LogLevel.Debug, "Starting tunnel.");
		ReadFromSocket();
	}

	/// <summary>
	/// Keeps at most one receive pending. The callback calls this again only after it has forwarded
	/// every byte.
	/// </summary>
	void ReadFromSocket() {
		if (!terminated) {
			if (!socket.Connected) {
				Shutdown(null);
				return;
			}
			try {
				socket.BeginReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, ReadFromSocketCallback, null);
			} catch (Exception ex) {
				Shutdown(ex);
			}
		}
	}

	/// <summary>
	/// Forwards one received chunk to the channel and then starts the next receive, so a slow
	/// channel holds back reading from the socket.
	/// </summary>
	void ReadFromSocketCallback(IAsyncResult ar) {
		int time = default, offset = default;
		int c;
		try {
			c = socket.EndReceive(ar);
		} catch (Exception e) {
			Shutdown(e);
			return;
		}
		// Zero bytes means the remote server closed its side, which ends the tunnel without an
		// error.
		if (c == 0) {
			Shutdown(null);
			return;
		}
		Log(LogLevel.Debug, "Passing {0} bytes of data from the remote server to the client.", c);
		try {
			var bufferFull = false;
			while (c > 0) {
				if (terminated) return;
				// The channel may accept only part of the data, or none when its window is full.
				var r = link.SendData(readBuffer, offset, c);
				offset += r;
				c -= r;
				// Zero accepted bytes means wait 1 ms and retry. The first stall records the time,
				// and the loop throws once more than 180000 ms (3 minutes) pass after it.
				if (r == 0) {
					if (!bufferFull) {
						time = Environment.TickCount;
						bufferFull = true;
					} else {
						// Unchecked subtraction keeps the elapsed time correct across a TickCount
						// wrap: int.MinValue+5 minus int.MaxValue-4 gives 10.
						if (unchecked(Environment.TickCount - time) > 180000) throw new ChannelException("Timed out while sending data.");
					}
					Thread.Sleep(1);
				} else {
					Log(LogLevel.Verbose, "{0} bytes of data sent from the remote server to the client.", r);
				}
			}
		} catch (Exception ex) {
			Shutdown(ex);
			return;
		}
		ReadFromSocket();
	}
}


/// <summary>
/// SSH_MSG_USERAUTH_REQUEST for the "none", "password", "publickey", "keyboard-interactive" and
/// "gssapi-keyex" methods. Each constructor sets methodNameS and only the fields that method
/// writes.
/// </summary>
internal class UserAuthRequestPacket2 : SshPacket {

	string userNameS;
	string serviceNameS;
	string methodNameS;
	string passwordS;
	string newPasswordS;
	string[] languagesS;
	string algorithmNameS;
	byte[] keyS;
	byte[] keyBlobS;
	byte[] gssapiTokenS;

	/// <summary>
	/// Writes user and service, then the method name and its fields. An unrecognised method name is
	/// written as "none" with no further fields.
	/// </summary>
	protected override void WriteBody(PacketWriter writer) {
		writer.WriteString(userNameS);
		writer.WriteString(serviceNameS);
		switch (methodNameS) {
			case "password":
				writer.WriteString(methodNameS);
				// The flag tells the reader whether a new password follows the current one.
				writer.WriteBoolean(newPasswordS != null);
				writer.WriteString(passwordS);
				if (newPasswordS != null) writer.WriteString(newPasswordS);
				break;
			case "publickey":
				writer.WriteString(methodNameS);
				// The flag tells the reader whether the second byte field follows the key.
				writer.WriteBoolean(keyBlobS != null);
				writer.WriteString(algorithmNameS);
				writer.WriteBytes(keyS);
				if (keyBlobS != null) writer.WriteBytes(keyBlobS);
				break;
			case "keyboard-interactive":
				writer.WriteString(methodNameS);
				// An empty string is written before the languages array.
				writer.WriteString("");
				writer.WriteStrings(languagesS);
				break;
			case "gssapi-keyex":
				writer.WriteString(methodNameS);
				writer.WriteBytes(gssapiTokenS);
				break;
			default:
				writer.WriteString("none");
				break;
		}
	}

	public UserAuthRequestPacket2(string userName, string serviceName) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST) {
		userNameS = userName;
		serviceNameS = serviceName;
		methodNameS = "none";
	}

	public UserAuthRequestPacket2(string userName, string serviceName, string password) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST) {
		userNameS = userName;
		serviceNameS = serviceName;
		methodNameS = "password";
		passwordS = password;
	}

	public UserAuthRequestPacket2(string userName, string serviceName, byte[] gssapiToken) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST) {
		userNameS = userName;
		serviceNameS = serviceName;
		methodNameS = "gssapi-keyex";
		gssapiTokenS = gssapiToken;
	}

	public UserAuthRequestPacket2(string userName, string serviceName, string[] languages) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST) {
		userNameS = userName;
		serviceNameS = serviceName;
		methodNameS = "keyboard-interactive";
		languagesS = languages;
	}

	public UserAuthRequestPacket2(string userName, string serviceName, string algorithmName, byte[] key, byte[] keyBlob) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST) {
		userNameS = userName;
		serviceNameS = serviceName;
		methodNameS = "publickey";
		algorithmNameS = algorithmName;
		keyS = key;
		keyBlobS = keyBlob;
	}

	/// <summary>
	/// Reads only the fields the method name calls for. "keyboard-interactive" and unknown methods
	/// read nothing more, and any read failure becomes a non-retryable ProtocolError.
	/// </summary>
	public UserAuthRequestPacket2(PacketWriter reader) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST) {
		try {
			userNameS = reader.ReadString();
			serviceNameS = reader.ReadString();
			methodNameS = reader.ReadString();
			switch (methodNameS) {
				case "password":
					var b = reader.ReadBoolean();
					passwordS = reader.ReadString();
					if (b) newPasswordS = reader.ReadString();
					break;

				case "publickey":
					var hasKeyBlob = reader.ReadBoolean();
					algorithmNameS = reader.ReadString();
					keyS = reader.ReadBytes();
					if (hasKeyBlob) keyBlobS = reader.ReadBytes();
					break;

				case "gssapi-keyex":
					gssapiTokenS = reader.ReadBytes();
					break;
			}
		} catch (Exception ex) {
			throw new SshException2(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public string UserName => userNameS;
	public string ServiceName => serviceNameS;
	public string MethodName => methodNameS;
	public string Password => passwordS;
	public string NewPassword => newPasswordS;
	public string AlgorithmName => algorithmNameS;
	public byte[] PublicKey => keyS;
	/// <summary>
	/// Returns the optional second byte field of a "publickey" request, or null when its flag was
	/// false.
	/// </summary>
	public byte[] Signature => keyBlobS;
	public byte[] GssapiToken => gssapiTokenS;
}


internal class UserAuthFailurePacket : SshPacket {

	string[] methodsS;
	bool partialSuccessS;

	protected override void WriteBody(PacketWriter writer) {
		writer.WriteStrings(methodsS);
		writer.WriteBoolean(partialSuccessS);
	}

	public UserAuthFailurePacket(PacketWriter reader) : base(SshPacketType.SSH_MSG_USERAUTH_FAILURE) {
		try {
			methodsS = reader.ReadStrings();
			partialSuccessS = reader.ReadBoolean();
		} catch (Exception ex) {
			throw new SshException2(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	/// <summary>
	/// A null methods array is stored as an empty array, so WriteBody always has an array to write.
	/// </summary>
	public UserAuthFailurePacket(bool partialSuccess, params string[] methods) : base(SshPacketType.SSH_MSG_USERAUTH_FAILURE) {
		methodsS = methods == null ? new string[0] : methods;
		partialSuccessS = partialSuccess;
	}

	public string[] AllowedMethods => methodsS;

	public bool PartialSuccess => partialSuccessS;
}


/// <summary>
/// The success message has no body, so only its packet type is sent.
/// </summary>
internal class UserAuthSuccessPacket : SshPacket {

	protected override void WriteBody(PacketWriter writer) {
	}

	public UserAuthSuccessPacket() : base(SshPacketType.SSH_MSG_USERAUTH_SUCCESS) {
	}
}
