/*
 * Extends an SSH server with one shared session configuration and user collection, factories that
 * turn FileServerProtocol values into protocol modules, and event raisers that run subscriber
 * code. Modules are either bound straight to the server or grouped inside a ServerSessionHost
 * registered through AddHandler, which copies the configuration's Policy and Options onto that
 * host; ApplySessionPaths repeats that copy for every host already registered. Each Raise method
 * attaches the session to the calling thread while the handler runs and sends handler exceptions
 * to ReportHandlerError instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Rebex.Net.Servers;

public class FileServer : SshServer
{
	private readonly SessionConfiguration config;
	private readonly UserAccountCollection users;

	/// <summary>
	/// Creates this server implementation:
	///  - a new <see cref="SessionConfiguration" /> object is created and assigned<br />
	///  - a new <see cref="UserAccountCollection" /> object is created for the server's users<br />
	/// </summary>
	public FileServer()
	{
		// The configuration is built around this server and assigned to the base Settings, so the
		// base class and Settings2 expose the same object.
		this.config = new SessionConfiguration(this);
		this.Settings = this.config;
		// Wraps the base class's Users collection and is exposed through Modules2.
		this.users = new UserAccountCollection(this.Users);
	}

	public SessionConfiguration Settings2
	{
		get { return this.config; }
	}

	public UserAccountCollection Modules2
	{
		get { return this.users; }
	}
	#region Modules

	/// <summary>
	/// Each call returns a new protocol instance, so no module is shared between bindings. Any
	/// value outside the four listed cases throws ArgumentOutOfRangeException.
	/// </summary>
	private static ProtocolBase CreateSshModuleForProtocol(FileServerProtocol protocol)
	{
		switch(protocol)
		{
			case FileServerProtocol.Sftp:
				return new SftpProtocol();
			case FileServerProtocol.Scp:
				return new ScpProtocol();
			case FileServerProtocol.Shell:
				return new SshShellProtocol();
			case FileServerProtocol.Tunneling:
				return new TunnelingProtocol();
			default:
				throw new ArgumentOutOfRangeException("module", protocol, "Invalid module.");
		}
	}

	/// <summary>
	/// A null array throws, while an empty array yields a registered host with no modules. Modules
	/// are added in array order.
	/// </summary>
	protected SubsystemBase CreateModule(params FileServerProtocol[] protocols)
	{
		if (protocols == null)
			throw new ArgumentException("Collection cannot be empty.");
		var module = new ServerSessionHost(this);
		// Registering first means the AddHandler override has already given the host its Policy
		// and Options before any module is attached.
		this.AddHandler(module);
		for ( int m = 0; m < protocols.Length; m++ )
		{
			ProtocolBase sshModule = CreateSshModuleForProtocol(protocols[m]);
			module.AddModule(sshModule);
		}
		// Unregisters the host when it is disposed, so the handler list holds no disposed hosts.
		module.Disposed += () => this.RemoveHandler(module);
		return module;
	}

	public void AddModule(FileServerProtocol protocol)
	{
		this.BindModule(CreateSshModuleForProtocol(protocol));
	}

	public void AddModuleOnPort(int port, FileServerProtocol protocol)
	{
		this.BindPort(port, CreateSshModuleForProtocol(protocol));
	}

	public void AddModuleOnEndPoint(IPEndPoint endPoint, FileServerProtocol protocol)
	{
		this.BindEndPoint(endPoint, CreateSshModuleForProtocol(protocol));
	}
	
	/// <summary>
	/// Every handler goes to the base list, but only a ServerSessionHost also receives the
	/// configuration's Policy and Options.
	/// </summary>
	internal override void AddHandler(SubsystemBase handler)
	{
		SubsystemBase item = handler;
		base.AddHandler(item);
		var host = handler as ServerSessionHost;
		if (host == null)
		{
			return;
		}
		host.ServerOptions = this.config.Policy;
		host.HostKeys = this.config.Options;
	}

	#endregion
	  
	#region Events

	public event EventHandler<FileTransferEventArgs> SessionStarted;
	
	internal virtual void RaiseSessionStarted(ClientSession session, VirtualPathHost host, FileRequest request, long length, bool isVirtual)
	{
		// Virtual transfers are reported only when EnableLogging is set; non-virtual ones are
		// reported whenever there is a subscriber.
		if (!this.config.EnableLogging && isVirtual)
		{
			return;
		}
		// The delegate is read once into a local so the null check and the call see the same
		// subscriber list.
		EventHandler<FileTransferEventArgs> sessionStarted = this.SessionStarted;
		if (sessionStarted != null)
		{
			var e = new FileTransferEventArgs(session, host, request, length, isVirtual);
			System.IDisposable writeAccess = session.AttachToThread();
			try
			{
				sessionStarted(this, e);
			}
			catch (Exception localException)
			{
				// The exception is reported and swallowed, so the transfer continues as if the
				// handler had returned.
				this.ReportHandlerError(localException);
				return;
			}
			finally
			{
				if (writeAccess != null)
					writeAccess.Dispose();
			}
		}
	}

	public event EventHandler<FileTransferEventArgs> SessionEnded;

	internal virtual void RaiseSessionEnded(ClientSession session, VirtualPathHost host, FileRequest request, long length, bool isVirtual)
	{
		if (!this.config.EnableLogging && isVirtual)
		{
			return;
		}
		EventHandler<FileTransferEventArgs> sessionEnded = this.SessionEnded;
		if (sessionEnded != null)
		{
			var e = new FileTransferEventArgs(session, host, request, length, isVirtual);
			IDisposable writeAccess = session.AttachToThread();
			try
			{
				sessionEnded(this, e);
			}
			catch (Exception localException)
			{
				this.ReportHandlerError(localException);
			}
			finally
			{
				if (writeAccess != null)
					writeAccess.Dispose();
			}
		}
	}

	/// <summary>
	/// Lets callers skip building event arguments when nothing is subscribed.
	/// </summary>
	internal bool HasSessionEnded
	{
		get { return this.SessionEnded != null; }
	}

	public event EventHandler<FileOperationEventArgs> Authorizing;

	internal virtual bool RaiseAuthorizing(ClientSession session, VirtualPathHost host, FileRequest request, FileSystemOperation operation, FileSystemHandler restriction)
	{
		EventHandler<FileOperationEventArgs> authorizing = this.Authorizing;
		if (authorizing == null)
		{
			return true;
		}
		var e = new FileOperationEventArgs(session, host, request, operation, restriction);
		IDisposable writeAccess = session.AttachToThread();
		try
		{
			authorizing(this, e);
		}
		catch (Exception localException)
		{
			this.ReportHandlerError(localException);
			return false;
		}
		finally
		{
			if (writeAccess != null)
				writeAccess.Dispose();
		}
		// Returns the handler's IsAllowed flag, so true means a handler allowed the operation.
		// With no subscriber the method returns true, and when a handler throws it returns false.
		return e.IsAllowed;
	}

	internal bool HasAuthorizing
	{
		get { return this.Authorizing != null; }
	}

	public event EventHandler<CommandContext> Connected;

	/// <summary>
	/// Returns true only when a subscriber ran without throwing. Unlike RaiseDisconnected, having
	/// no subscriber yields false.
	/// </summary>
	internal virtual bool RaiseConnected(ClientSession session, CommandContext context)
	{
		EventHandler<CommandContext> connected = this.Connected;
		if (connected == null)
		{
			return false;
		}
		IDisposable writeAccess = session.AttachToThread();
		try
		{
			connected(this, context);
		}
		catch (Exception localException)
		{
			this.ReportHandlerError(localException);
			return false;
		}
		finally
		{
			if (writeAccess != null)
				writeAccess.Dispose();
		}
		return true;
	}

	public event EventHandler<TunnelRequestEventArgs> Disconnected;

	/// <summary>
	/// Returns true when there is no subscriber or the handler completed, and false only when the
	/// handler threw.
	/// </summary>
	internal bool RaiseDisconnected(ClientSession session, TunnelRequestEventArgs args)
	{
		EventHandler<TunnelRequestEventArgs> disconnected = this.Disconnected;
		if (disconnected == null)
		{
			return true;
		}
		IDisposable writeAccess = session.AttachToThread();
		try
		{
			disconnected(this, args);
		}
		catch (Exception localException)
		{
			this.ReportHandlerError(localException);
			return false;
		}
		finally
		{
			if (writeAccess != null)
				writeAccess.Dispose();
		}
		return true;
	}

	#endregion

	#region Settings

	/// <summary>
	/// Pushes the current Policy and Options onto each registered ServerSessionHost; the enumerator
	/// is disposed in the finally block just as a foreach loop would do.
	/// </summary>
	internal void ApplySessionPaths()
	{
		AccessPolicy policy = this.config.Policy;
		DiffieHellmanParameterCache options = this.config.Options;
		IEnumerator<SubsystemBase> enumerator = GetHandlers().GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				var host = enumerator.Current as ServerSessionHost;
				if (host != null)
				{
					host.ServerOptions = policy;
					host.HostKeys = options;
				}
			}
		}
		finally
		{
			if (enumerator != null)
				enumerator.Dispose();
		}
	}

	internal string GetSettingText(ConfigKeys key)
	{
		switch(key)
		{
			case ConfigKeys.HomeDirectory:
				return this.config.HomeDirectory;
			case ConfigKeys.Realm:
				string realm = this.config.Realm;
				if (realm == null)
				{
					// With no configured realm, the local host name is used.
					realm = EndPointResolver.GetLocalHostName();
				}
				return realm;
			case ConfigKeys.ShellPath:
				return this.config.ShellPath;
			case ConfigKeys.Greeting:
				string s = this.config.Greeting;
				if (s == null)
				{
					// With no configured greeting, the text is the assembly version of the runtime
					// type.
					s = ArgumentValidator.GetAssemblyVersion(GetType()).ToString();
				}
				return s;
			case ConfigKeys.ServerBanner:
				return this.config.ServerBanner;
			case ConfigKeys.BannerWhenCaseSensitive:
				// When IsCaseSensitive is false this returns an empty string, not null, so callers
				// can tell it apart from an unknown key.
				if (this.config.IsCaseSensitive)
				{
					return this.config.ServerBanner;
				}
				return string.Empty;
			case ConfigKeys.RootDirectory:
				return this.config.RootDirectory;
			default:
				return null;
		}
	}

	/// <summary>
	/// Only ReadOnly maps to a flag; every other key returns null.
	/// </summary>
	internal bool? GetSettingFlag(ConfigKeys key)
	{
		switch(key)
		{
			case ConfigKeys.ReadOnly:
				return this.config.IsReadOnly;
			default:
				return null;
		}
	}

	internal IFileSystem CreateSessionHandler()
	{
		// DiskStore is chosen only when EcdhSupported is false and IsEnabled is true; every other
		// combination gets LocalFileSystemProvider.
		if (!ArgumentValidator.EcdhSupported)
		{
			if (this.config.IsEnabled)
			{
				return new DiskStore();
			}
		}
		return new LocalFileSystemProvider();
	}

	internal Encoding GetProtocolEncoding(FileServerProtocol protocol)
	{
		if (protocol == FileServerProtocol.Sftp)
		{
			return this.config.FallbackEncoding;
		}
		if (protocol == FileServerProtocol.Scp || protocol == FileServerProtocol.Shell)
		{
			return this.config.PrimaryEncoding;
		}
		// Tunneling and any other protocol value fall through to ISO-8859-1.
		return CodePageProvider.GetEncoding("iso-8859-1");
	}
	#endregion
}
