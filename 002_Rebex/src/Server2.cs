/// <summary>
/// Hosts protocol modules over SSH sessions and raises server events for those sessions, using one
/// shared settings object and user store. Callers start listeners with Start, StartOnPort or
/// StartOnEndpoint, or build a per-connection host with CreateSession. Every host passed through
/// AddHost receives the current algorithm and key-exchange settings, and ApplySettingsToSessions
/// pushes later changes to hosts already registered. Session code calls the internal On... methods,
/// which snapshot the subscriber list, run handlers inside session.Attach() and send handler
/// exceptions to HandleEventException instead of letting them escape. GetText, GetFlag, GetEncoding
/// and CreateAuthenticator turn settings into the values sessions ask for by key or module kind.
/// </summary>
internal class Server2 : Server3
{
		/// <summary>
		/// Created in the constructor with a back reference to this server, and also assigned to
		/// Config, so both names refer to one settings object.
		/// </summary>
		private readonly ServerSettings settings;
		/// <summary>
		/// Built over the base class's Users dictionary, which is passed straight to the
		/// collection's base constructor.
		/// </summary>
		private readonly UserStore2 users;
		/// <summary>
		/// Backing delegates for the events below; each is changed only through a compare-exchange
		/// loop and copied to a local before being raised.
		/// </summary>
		private global::System.EventHandler<ChannelOpenEventArgs> transferStarted;
		private global::System.EventHandler<ChannelOpenEventArgs> transferCompleted;
		private global::System.EventHandler<ChannelRequestEventArgs> authenticationRequested;
		private global::System.EventHandler<ScriptExecutionEventArgs> commandReceived;
		private global::System.EventHandler<TunnelEventArgs> exitRequested;

		public Server2()
		{
			// Called first, before any settings or user object is built.
			ArgumentValidator.EnsureInitialized();
			settings = new ServerSettings(this);
			users = new UserStore2(Users);
			// Assigned last, once settings has been fully constructed.
			Config = settings;
		}

		public ServerSettings Settings
		{
			get
			{
				return settings;
			}
		}

		public UserStore2 Users2
		{
			get
			{
				return users;
			}
		}

		/// <summary>
		/// Creates a new module on every call, so two starts never share a module instance; the
		/// mapping is exactly as the cases list it, and an undefined enum value throws an
		/// out-of-range error naming the "module" parameter.
		/// </summary>
		private static ProtocolModule CreateModule(ModuleKind kind)
		{
			switch (kind)
			{
			case ModuleKind.Ftp:
				return new SftpModule();
			case ModuleKind.Ftps:
				return new ScpModule();
			case ModuleKind.Sftp:
				return new ShellModule();
			case ModuleKind.Scp:
				return new TunnelingModule();
			default:
				throw ArgumentHelper.ArgumentOutOfRange("module", kind, "Invalid module.");
			}
		}

		protected ModuleSession CreateSession(params ModuleKind[] kinds)
		{
			// A null array is rejected, but an empty array passes and yields a host with no
			// modules.
			if (kinds is null)
			{
				throw new ArgumentException("Collection cannot be empty.");
			}
			SshServerHost host = new SshServerHost(this);
			// The host is registered before its modules are added, so AddHost has already applied
			// the limits and key-exchange settings.
			AddHost(host);
			int num = 0;
			while (num < kinds.Length)
			{
				host.AddModule(CreateModule(kinds[num]));
				num++;
			}
			// The closure captures this host, so closing it unregisters exactly that host.
			host.Closed += delegate()
			{
				RemoveHost(host);
			};
			return host;
		}

		/// <summary>
		/// Each of the three Start methods adds a fresh module from CreateModule; they differ only
		/// in which base Add method receives it.
		/// </summary>
		public void Start(ModuleKind kind)
		{
			AddModule(CreateModule(kind));
		}

		public void StartOnPort(int port, ModuleKind kind)
		{
			AddModuleOnPort(port, CreateModule(kind));
		}

		public void StartOnEndpoint(global::System.Net.IPEndPoint endPoint, ModuleKind kind)
		{
			AddModuleOnEndPoint(endPoint, CreateModule(kind));
		}

		internal override void AddHost(ModuleSession session)
		{
			base.AddHost(session);
			// Only SSH hosts take the limits and key-exchange settings; any other session type is
			// registered unchanged.
			if (session is SshServerHost host)
			{
				host.Settings = settings.Limits;
				host.DhGroups = settings.Security;
			}
		}

		public event global::System.EventHandler<ChannelOpenEventArgs> TransferStarted
		{
			add
			{
				// Lock-free subscribe: combine with the snapshot, and retry if another thread
				// changed the field before the exchange, so no concurrent add or remove is lost.
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler = transferStarted;
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ChannelOpenEventArgs>>(ref transferStarted, (global::System.EventHandler<ChannelOpenEventArgs>)global::System.Delegate.Combine(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				// Same retry loop as add, using Delegate.Remove instead of Combine.
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler = transferStarted;
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ChannelOpenEventArgs>>(ref transferStarted, (global::System.EventHandler<ChannelOpenEventArgs>)global::System.Delegate.Remove(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		internal virtual void OnTransferStarted(SessionContext session, VirtualRootLocation location, ChannelInfo channel, long length, bool flag)
		{
			// Transfers with flag set are reported only while CompressionEnabled is true; for
			// example, flag true with CompressionEnabled false returns before any handler runs.
			if (!settings.CompressionEnabled && flag)
			{
				return;
			}
			// Copying the field first means a handler removed on another thread after this check
			// still leaves a non-null delegate to invoke.
			global::System.EventHandler<ChannelOpenEventArgs> eventHandler = transferStarted;
			if (eventHandler is null)
			{
				return;
			}
			ChannelOpenEventArgs e = new ChannelOpenEventArgs(session, location, channel, length, flag);
			// Handlers run inside the scope returned by session.Attach(), which is disposed
			// whether the handler returns or throws.
			using (session.Attach())
			{
				try
				{
					eventHandler(this, e);
				}
				catch (global::System.Exception ex)
				{
					// The exception is passed to HandleEventException and not rethrown, so
					// subscriber failures do not reach the caller.
					HandleEventException(ex);
				}
			}
		}

		/// <summary>
		/// Add and remove use the same compare-exchange retry loop as TransferStarted.
		/// </summary>
		public event global::System.EventHandler<ChannelOpenEventArgs> TransferCompleted
		{
			add
			{
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler = transferCompleted;
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ChannelOpenEventArgs>>(ref transferCompleted, (global::System.EventHandler<ChannelOpenEventArgs>)global::System.Delegate.Combine(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler = transferCompleted;
				global::System.EventHandler<ChannelOpenEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ChannelOpenEventArgs>>(ref transferCompleted, (global::System.EventHandler<ChannelOpenEventArgs>)global::System.Delegate.Remove(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		/// <summary>
		/// Same flag filtering, snapshot and exception handling as OnTransferStarted, but for the
		/// completed-transfer event.
		/// </summary>
		internal virtual void OnTransferCompleted(SessionContext session, VirtualRootLocation location, ChannelInfo channel, long length, bool flag)
		{
			if (!settings.CompressionEnabled && flag)
			{
				return;
			}
			global::System.EventHandler<ChannelOpenEventArgs> eventHandler = transferCompleted;
			if (eventHandler is null)
			{
				return;
			}
			ChannelOpenEventArgs e = new ChannelOpenEventArgs(session, location, channel, length, flag);
			using (session.Attach())
			{
				try
				{
					eventHandler(this, e);
				}
				catch (global::System.Exception ex)
				{
					HandleEventException(ex);
				}
			}
		}

		/// <summary>
		/// True when at least one TransferCompleted handler is subscribed at the moment of the
		/// read.
		/// </summary>
		internal bool HasTransferCompleted
		{
			get
			{
				return transferCompleted is object;
			}
		}

		public event global::System.EventHandler<ChannelRequestEventArgs> AuthenticationRequested
		{
			add
			{
				global::System.EventHandler<ChannelRequestEventArgs> eventHandler = authenticationRequested;
				global::System.EventHandler<ChannelRequestEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ChannelRequestEventArgs>>(ref authenticationRequested, (global::System.EventHandler<ChannelRequestEventArgs>)global::System.Delegate.Combine(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				global::System.EventHandler<ChannelRequestEventArgs> eventHandler = authenticationRequested;
				global::System.EventHandler<ChannelRequestEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ChannelRequestEventArgs>>(ref authenticationRequested, (global::System.EventHandler<ChannelRequestEventArgs>)global::System.Delegate.Remove(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		/// <summary>
		/// With no subscribers this allows the request by returning true; if a handler throws it
		/// returns false; otherwise the result is the IsHandled value the handlers left on the
		/// arguments.
		/// </summary>
		internal virtual bool OnAuthenticationRequested(SessionContext session, VirtualRootLocation location, ChannelInfo channel, ChannelFlags2 flags, FileOperation operation)
		{
			global::System.EventHandler<ChannelRequestEventArgs> eventHandler = authenticationRequested;
			if (eventHandler is null)
			{
				return true;
			}
			ChannelRequestEventArgs e = new ChannelRequestEventArgs(session, location, channel, flags, operation);
			// IsHandled is read after the handlers have run, so the last handler to set it decides
			// the result.
			using (session.Attach())
			{
				try
				{
					eventHandler(this, e);
				}
				catch (global::System.Exception ex)
				{
					HandleEventException(ex);
					return false;
				}
				return e.IsHandled;
			}
		}

		internal bool HasAuthenticationRequested
		{
			get
			{
				return authenticationRequested is object;
			}
		}

		public event global::System.EventHandler<ScriptExecutionEventArgs> CommandReceived
		{
			add
			{
				global::System.EventHandler<ScriptExecutionEventArgs> eventHandler = commandReceived;
				global::System.EventHandler<ScriptExecutionEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ScriptExecutionEventArgs>>(ref commandReceived, (global::System.EventHandler<ScriptExecutionEventArgs>)global::System.Delegate.Combine(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				global::System.EventHandler<ScriptExecutionEventArgs> eventHandler = commandReceived;
				global::System.EventHandler<ScriptExecutionEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<ScriptExecutionEventArgs>>(ref commandReceived, (global::System.EventHandler<ScriptExecutionEventArgs>)global::System.Delegate.Remove(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		/// <summary>
		/// Unlike the authentication raiser, no subscribers yields false; true means every handler
		/// ran without throwing, and because e comes from the caller, values the handlers set on it
		/// stay visible after return.
		/// </summary>
		internal virtual bool OnCommandReceived(SessionContext session, ScriptExecutionEventArgs e)
		{
			global::System.EventHandler<ScriptExecutionEventArgs> eventHandler = commandReceived;
			if (eventHandler is null)
			{
				return false;
			}
			using (session.Attach())
			{
				try
				{
					eventHandler(this, e);
				}
				catch (global::System.Exception ex)
				{
					HandleEventException(ex);
					return false;
				}
			}
			return true;
		}

		public event global::System.EventHandler<TunnelEventArgs> ExitRequested
		{
			add
			{
				global::System.EventHandler<TunnelEventArgs> eventHandler = exitRequested;
				global::System.EventHandler<TunnelEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<TunnelEventArgs>>(ref exitRequested, (global::System.EventHandler<TunnelEventArgs>)global::System.Delegate.Combine(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				global::System.EventHandler<TunnelEventArgs> eventHandler = exitRequested;
				global::System.EventHandler<TunnelEventArgs> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					eventHandler = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<TunnelEventArgs>>(ref exitRequested, (global::System.EventHandler<TunnelEventArgs>)global::System.Delegate.Remove(eventHandler2, value), eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		/// <summary>
		/// No subscribers, or handlers that finish normally, yield true; only a thrown exception
		/// yields false.
		/// </summary>
		internal bool OnExitRequested(SessionContext session, TunnelEventArgs e)
		{
			global::System.EventHandler<TunnelEventArgs> eventHandler = exitRequested;
			if (eventHandler is null)
			{
				return true;
			}
			using (session.Attach())
			{
				try
				{
					eventHandler(this, e);
				}
				catch (global::System.Exception ex)
				{
					HandleEventException(ex);
					return false;
				}
			}
			return true;
		}

		internal void ApplySettingsToSessions()
		{
			// Both settings are read once, so every host in the loop receives the same instances;
			// hosts added later get them through AddHost.
			AlgorithmProvider limits = settings.Limits;
			DiffieHellmanKeyCache security = settings.Security;
			foreach (ModuleSession session in GetHosts())
			{
				if (session is SshServerHost host)
				{
					host.Settings = limits;
					host.DhGroups = security;
				}
			}
		}

		/// <summary>
		/// Returns the settings value mapped to each key as the switch defines it; Welcome falls
		/// back to Defaults2.GetDefaultWelcome() and ServerName2 to the runtime type's version
		/// string when the setting is null, and unlisted keys return null.
		/// </summary>
		internal string GetText(EnvironmentKeys key)
		{
			switch (key)
			{
			case EnvironmentKeys.Banner:
				return settings.SubsystemName;
			case EnvironmentKeys.Welcome:
				return settings.ServerName ?? Defaults2.GetDefaultWelcome();
			case EnvironmentKeys.Goodbye:
				return settings.HostKeyAlgorithm;
			case EnvironmentKeys.ServerName2:
				return settings.KeyExchange ?? ArgumentValidator.GetVersion(GetType()).ToString();
			case EnvironmentKeys.RootPath:
				return settings.Greeting;
			case EnvironmentKeys.RootPathEnabled:
				// Greeting is returned only when AllowAnonymous is true; otherwise an empty string
				// rather than null, which keeps this key distinct from unlisted ones.
				if (settings.AllowAnonymous)
				{
					return settings.Greeting;
				}
				return string.Empty;
			case EnvironmentKeys.Prompt:
				return settings.LoginBanner;
			default:
				return null;
			}
		}

		/// <summary>
		/// Only PasswordAuthentication carries a flag; null for any other key means "no value", not
		/// false.
		/// </summary>
		internal bool? GetFlag(EnvironmentKeys key)
		{
			if (key != EnvironmentKeys.PasswordAuthentication)
			{
				return null;
			}
			return settings.AllowPasswordAuth;
		}

		/// <summary>
		/// KeyAuthenticator is chosen only when IsRestricted is false and settings.Enabled is true;
		/// if either check fails, LocalFileSystemProvider is returned.
		/// </summary>
		internal ISessionClient CreateAuthenticator()
		{
			if (!ArgumentValidator.IsRestricted && settings.Enabled)
			{
				return new KeyAuthenticator();
			}
			return new LocalFileSystemProvider();
		}

		/// <summary>
		/// Ftp uses PathEncoding, Sftp and Scp use TextEncoding, and every other kind, for example
		/// Ftps, gets ISO-8859-1.
		/// </summary>
		internal global::System.Text.Encoding GetEncoding(ModuleKind kind)
		{
			if (kind != ModuleKind.Ftp)
			{
				if (kind == ModuleKind.Sftp || kind == ModuleKind.Scp)
				{
					return settings.TextEncoding;
				}
				return TextEncodings.GetEncoding("iso-8859-1");
			}
			return settings.PathEncoding;
		}
}
