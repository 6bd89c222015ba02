using System;
using System.Net;
using System.Threading;
using Rebex.Net;
using Rebex.Net.Servers.Core;
using Rebex.Security;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents a session within the server handling a particular client connection.
/// </summary>
/// <remarks>
/// <para>
/// A new session instance is created for every connection received by
/// the server. It can be stored and used to track the session state. It is also
/// used to obtain the user name that is assigned to the connection and to send
/// messages to the client.
/// </para>
/// </remarks>
public class ClientSession
{
	/// <summary>
	/// Gets the session object corresponding to the session in context of
	/// which the user operation is running on the current thread.
	/// </summary>
	public static ClientSession Current
	{
		get
		{
			return _current.Value;
		}
	}

	private const string ExceptionSessionMismatchMessage =
		"Could not attach new session on this thread. Found existing and unexpected foreign session. " +
		"This can be sign of the significant problems in the server (UserfileSystem class) logic.";
	/// <summary>
	/// One slot per thread, so Current only sees a session attached on the calling thread.
	/// </summary>
	private static readonly System.Threading.ThreadLocal<ClientSession> _current =
		new System.Threading.ThreadLocal<ClientSession>();
	private SessionCore _coreSession;
	private object _tag;

	internal IDisposable AttachToThread()
	{
		Check();
		// Only the first attach on a thread returns a scope that clears the slot on disposal; a
		// nested attach by the same session gets a no-op, so the outer scope stays the one that
		// clears it.
		return _current.Value is null ? new TemporaryClear<ClientSession>(this, _current) : (IDisposable)default(NullDisposable);
	}

	private void Check()
	{
		// Attaching while another session owns this thread throws instead of replacing it.
		ClientSession current = _current.Value;
		if ((!(current is null)) && (current != this))
			throw new Exception(ExceptionSessionMismatchMessage);
	}

	internal SessionCore Session
	{
		get
		{
			return _coreSession;
		}
	}

	/// <summary>
	/// Gets the session ID, unique for each server instance.
	/// </summary>
	public int SessionId
	{
		get
		{
			return _coreSession.SessionId;
		}
	}

	/// <summary>
	/// Tag supports attaching of arbitrary information to the session object.
	/// </summary>
	public object Tag
	{
		get
		{
			return _tag;
		}
		internal set
		{
			_tag = value;
		}
	}

	/// <summary>
	/// Gets the channel context of the session.
	/// </summary>
	public ChannelContext Context
	{
		get
		{
			return (ChannelContext)_coreSession.Status;
		}
	}

	/// <summary>
	/// Gets the currently used cipher algorithm.
	/// </summary>
	public SshCipher EncryptionCipher
	{
		get
		{
			// Non-SSH sessions report SshCipher.None rather than throwing.
			ChannelBase4 sshSession = _coreSession as ChannelBase4;
			if (sshSession == null)
				return SshCipher.None;
			return sshSession.Cipher;
		}
	}

	/// <summary>
	/// Gets the name of the session user.
	/// </summary>
	public string UserName
	{
		get
		{
			var user = this.User;
			if (user == null)
				return null;
			return user.UserName;
		}
	}

	/// <summary>
	/// Gets the session user information.
	/// </summary>
	public ServerUser User
	{
		get
		{
			// Null when the core user is absent or is not a ServerUser, so UserName is null too.
			return _coreSession.ServiceState as ServerUser;
		}
	}

	/// <summary>
	/// Gets the incoming IP address of the client.
	/// </summary>
	public IPAddress RemoteAddress
	{
		get
		{
			IPEndPoint endPoint = _coreSession.RemoteEndPoint as IPEndPoint;
			// Endpoints that are not IP endpoints give IPAddress.None instead of null.
			if (endPoint == null)
				return IPAddress.None;
			return endPoint.Address;
		}
	}

	/// <summary>
	/// Gets the incoming endpoint (IP and port) of the client.
	/// </summary>
	public EndPoint RemoteEndPoint
	{
		get
		{
			return _coreSession.RemoteEndPoint;
		}
	}

	/// <summary>
	/// Gets the amount of time the client has been connected.
	/// </summary>
	public TimeSpan Duration
	{
		get
		{
			DateTime now = DateTime.UtcNow;
			// Initiated is compared against UtcNow, so it must be a UTC time.
			return now.Subtract(_coreSession.StartTime);
		}
	}

	internal string SessionKey
	{
		get
		{
			return _coreSession.RemoteVersion;
		}
	}

	internal ClientSession(SessionCore coreSession)
	{
		_coreSession = coreSession;
	}

	/// <summary>
	/// Ends the session: the client is sent a disconnect message and the connection is closed.
	/// </summary>
	public void AddReference()
	{
		_coreSession.Disconnect();
	}

	internal void Release()
	{
		_coreSession.Dispose();
	}

	/// <summary>
	/// Sends a text message to the client.
	/// </summary>
	/// <param name="message">Message to be sent to the client.</param>
	public void SendMessage(string message)
	{
		if (message == null) throw new ArgumentNullException("message");
		// Encoded with the default code page, not the session's configured encodings.
		byte[] msgBytes = CodePageProvider.Default.GetBytes(message);

		// The message goes to every bound process whose state is an IAuthRequest; other processes
		// are skipped, so with none the call sends nothing.
		foreach (var proc in _coreSession.GetChannels())
		{
			IAuthRequest ctx = proc.Subsystem as IAuthRequest;
			if (ctx != null)
			{
				ctx.SshChannel.RequestData(msgBytes, 0, msgBytes.Length);
			}
		}
	}
}
