/*
 * Configures a Rebex FileServer from a ServerConfiguration and connects its events to the injected
 * authenticator, path authorizer and shell handler. StartAsync applies the algorithm lists,
 * identification settings, host keys, endpoint bindings and tunnelling in that order, then
 * subscribes the handlers, sets the authentication modes and creates the audit logger. A
 * configuration error in an earlier step throws before any handler is attached. Authenticated
 * users are wrapped in a UserMountRoot, which the authorizing and connected handlers cast back to
 * reach the user and which the disconnect handler unmounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Serilog;

public class SftpServerHost
{
	private readonly ServerConfiguration _options;
	private readonly IUserAuthenticator _authenticator;
	private readonly IRequestHandler _shellHandler;
	private readonly AccessAuthorizer _pathAuthorizer;
	private AuditLogger _accessLogger;
	
	/// <summary>
	/// Every dependency is required; a null argument throws ArgumentNullException, so the handlers
	/// can use the fields without null checks.
	/// </summary>
	public SftpServerHost(ServerConfiguration options, IUserAuthenticator authenticator, AccessAuthorizer pathAuthorizer, IRequestHandler shellHandler)
	{
		_options = options ?? throw new ArgumentNullException(nameof(options));
		_authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
		_shellHandler = shellHandler ?? throw new ArgumentNullException(nameof(shellHandler));
		_pathAuthorizer = pathAuthorizer ?? throw new ArgumentNullException(nameof(pathAuthorizer));
	}
		
	public async Task StartAsync(FileServer server)
	{
		// Algorithm, key or binding problems throw from these calls, so StartAsync fails before
		// any event subscription takes place.
		ApplySshSettings(_options.Ssh, server.Settings2.Policy);
		ConfigureSsh(_options.Ssh, server.Settings2);
		LoadHostKeys(_options.Keys, server.Keys);
		await StartBindingsAsync(_options.Bindings, server);
		StartSshTunnelling(_options.SshTunneling, server);

		// ssh
		server.Authenticating += onUserAuthenticationRequest;
		server.EndPointValidating += Connecting;
		server.SessionDisconnected += onSessionClosed;
		server.ErrorOccurred += onErrorOccurred;

		// server
		server.Authorizing += onAuthorizing;
		server.Connected += onConnected;

		// These loops only log the filter rules; the filtering itself happens per connection in
		// Connecting.
		foreach (var allow in _options.IPFilter.Allow)
		{
			Log.Debug("IP Filter - Allow {allow}", allow.ToString());
		}

		foreach (var deny in _options.IPFilter.Deny)
		{
			Log.Debug("IP Filter - Deny {deny}", deny.ToString());
		}

		// The allowed authentication methods come from the authenticator, so the server advertises
		// only what Authenticate can check.
		server.Settings2.Mode = _authenticator.SupportedAuthenticationMethods;

		_accessLogger = new AuditLogger(server);
	}

	/// <summary>
	/// Each endpoint gets its own module for the given protocol, with one log line per endpoint.
	/// </summary>
	private static void Listen(IEnumerable<IPEndPoint> endpoints, FileServer server, FileServerProtocol protocol)
	{
		foreach (var ep in endpoints)
		{
			Log.Information("Server will listen for {Protocol} requests on {IP:l}:{Port}.", protocol, ep.Address, ep.Port);
			server.AddModuleOnEndPoint(ep, protocol);
		}
	}

	internal static async Task StartBindingsAsync(SftpBindingSection[] sections, FileServer server)
	{
		// Task.WhenAll keeps input order, so endpoints[i] holds the resolved addresses of
		// sections[i], which the SelectMany below relies on.
		var endpoints = await Task.WhenAll(sections.Select(b => NetworkHelpers.ResolveEndPointsWithFlag(b.Endpoint)));
		var multipleBindings = NetworkHelpers.FlattenEndPoints(endpoints);

		// Any entry returned here is treated as an endpoint defined more than once; each is logged
		// before a single exception stops startup, so all conflicts show in one run.
		if (multipleBindings.Any())
		{
			foreach (var eps in multipleBindings)
			{
				var endpoint = eps.Item2;
				Log.Error($"Binding error - IP endpoint {endpoint} has already been defined.");
			}

			throw ExceptionTracker.Register(new InvalidOperationException());
		}

		// A section whose endpoint resolves to two addresses yields two bindings, each carrying
		// that section's Scp and Sftp flags.
		var bindings = sections.SelectMany((b, i) => endpoints[i].Select(ep => new IPSftpBinding(ep, b.Scp, b.Sftp))).ToArray();
		
		// An empty result or bindings with both protocols off only log a warning and return, so
		// startup continues without SFTP or SCP listeners.
		if (bindings.Length == 0 || bindings.All(s => s.Sftp == false && s.Scp == false))
		{
			Log.Warning("No bindings found for SFTP and SCP.");
			return;
		}
		
		if (bindings.Any(s => s.Scp)) 
			Listen(bindings.Where(s => s.Scp).Select(bi => bi.Endpoint), server, FileServerProtocol.Scp);
		if (bindings.Any(s => s.Sftp)) 
			Listen(bindings.Where(s => s.Sftp).Select(bi => bi.Endpoint), server, FileServerProtocol.Sftp);
	}

	/// <summary>
	/// Throws when no key is found, because the server cannot start without a host key; otherwise
	/// every loaded key is added to the server's collection.
	/// </summary>
	internal void LoadHostKeys(string[] keys, ICollection<global::Rebex.Net.SshPrivateKey> serverKeys)
	{
		var keyPaths = HostKeys.LoadKeysFromLocations(keys);
		if (keyPaths.Count == 0)
		{
			Log.Error("No SSH server keys found - unable to start the server. Check 'keys' section in {config}.", "config/config.yaml");
			Log.Error("You can use {command:l} to generate default set of private keys", "pritemex.exe keygen --all");
			throw ExceptionTracker.Register(new InvalidOperationException("No SSH server keys found"));
		}
		
		foreach (var key in keyPaths)
		{
			// A key with an empty location was not read from disk and is logged as ephemeral.
			var isEphemeral = string.IsNullOrEmpty(key.Location);
			if (isEphemeral)
				Log.Information("Using ephemeral key {Key:l} (not persisted).", SshPrivateKeyExtensions.ToDisplayString(key.Key));
			else
				Log.Information("Using key {Key:l} from {Location:l}.", SshPrivateKeyExtensions.ToDisplayString(key.Key), key.Location);
			
			serverKeys.Add(key.Key);
		}
	}
	
	internal static void ApplySshSettings(SshSection settings, AccessPolicy algorithms)
	{
		// Rejects a null or empty list, then warns for each configured name that also appears in
		// the set returned for "__ALL".
		static void ValidateAlgorithms(string[] algorithms, string type, AlgorithmSet allowed)
		{
			if (algorithms == null) throw new ArgumentNullException(nameof(algorithms));
			if (algorithms.Length == 0) throw new ArgumentException("Algorithms cannot be empty");
			
			Log.Debug($"SSH {type} algs: {{Algorithms}}", algorithms);
			var insecure = algorithms.Intersect(allowed.GetAlgorithms("__ALL"));
			foreach (var alg in insecure)
			{
				Log.Warning($"SSH {type} algorithm '{{Algorithm}}' is not considered secure!", alg);
			}
		}
		
		// Each group is validated before it is applied, so an invalid list throws after earlier
		// groups were already written to the policy.
		ValidateAlgorithms(settings.EncryptionAlgorithms, "encryption", AlgorithmSuites.Encryption);
		algorithms.AllowedEncryption = SshEncryptionAlgorithm.Any;
		algorithms.SetEncryptionAlgorithms(settings.EncryptionAlgorithms);

		ValidateAlgorithms(settings.HostKeyAlgorithms, "host key", AlgorithmSuites.HostKey);
		algorithms.AllowedHostKey = SshHostKeyAlgorithm.Any;
		algorithms.SetHostKeyAlgorithms(settings.HostKeyAlgorithms);

		ValidateAlgorithms(settings.KexAlgorithms, "kex", AlgorithmSuites.Kex);
		algorithms.AllowedKex = SshKeyExchangeAlgorithm.Any;
		algorithms.SetKeyExchangeAlgorithms(settings.KexAlgorithms);

		ValidateAlgorithms(settings.MacAlgorithms, "mac", AlgorithmSuites.Mac);
		algorithms.AllowedMac = SshMacAlgorithm.Any;
		algorithms.SetMacAlgorithms(settings.MacAlgorithms);
	}

	/// <summary>
	/// A null section is tolerated; a blank or whitespace host name leaves Realm unchanged.
	/// </summary>
	private void ConfigureSsh(SshSection settings, SessionConfiguration options)
	{
		// ssh identifier
		if (settings?.SoftwareVersion != null)
			ConfigWarnings.SetParameter(options.Policy, "SoftwareVersion", settings.SoftwareVersion);
		
		var shellHostName = settings?.ShellHostName;
		if (!string.IsNullOrWhiteSpace(shellHostName))
			options.Realm = shellHostName;
	}

	internal static void StartSshTunnelling(SshTunnellingSection tunneller, FileServer server)
	{
		// When tunnelling is disabled no tunnelling module is added, even if endpoints are
		// configured.
		if (!tunneller.Enabled) return;
		
		Listen(tunneller.Endpoints, server, FileServerProtocol.Tunneling);
	}

	private void onUserAuthenticationRequest(object sender, CredentialEventArgs e)
	{
		// The out user is used only on Success; failure paths never touch it.
		var result = _authenticator.Authenticate(e.Username, e.Password, e.PublicKey, e.RemoteAddress, out var user);

		void AcceptUser()
		{
			var sessionUser = UserMountRoot.Create(user);
			e.SetResponse(sessionUser);
		}

		switch (result)
		{
			case UserLoginResult.Success:
			{
				if (e.IsPartial)
					AcceptUser();
				else if (user.PasswordAuth == AuthenticationMode.Required && e.PublicKey != null)
					e.SubmitPublicKey();
				else if (user.PublicKeyAuth == AuthenticationMode.Required && e.Password != null)
					e.SubmitPublicKey();
				else
					AcceptUser();
				break;
			}

			// Both failure results reset the request, and only a lock is logged, with the
			// username.
			case UserLoginResult.InvalidUsernameOrPassword:
				e.Reset();
				break;

			case UserLoginResult.AccountLocked:
				e.Reset();
				Log.Warning("User {user:l} is now locked.", e.Username);
				break;
			
			// Any other result throws inside the event handler.
			default:
				throw new NotSupportedException();
		}
	}

	private void Connecting(object sender, RemoteEndPointEventArgs e)
	{
		Log.Debug("Client {ClientAddress} connecting.", e.RemoteAddress);

		// ip filtering
		var accepted = _options.IPFilter.Check(e.RemoteAddress);
		// Only rejection is written; an accepted address leaves IsAllowed at whatever value it
		// already had.
		if (!accepted)
		{
			Log.Information("Client {ClientAddress} blocked by IP filtering rules.", e.RemoteAddress);
			e.IsAllowed = false;
		}
	}

	private void onErrorOccurred(object sender, FailureEventArgs e)
	{
		// Errors that pass the expected-message check are not logged at all; the rest are logged
		// as a warning or an error.
		if (FilteredLogWriter.IsExpectedExceptionMessage(e.Error))
			return;

		// Expected exceptions log just the message as a warning; anything else logs the full
		// exception as an error.
		if (FilteredLogWriter.IsExpectedException(e.Error))
		{
			Log.Warning("{Message} - User {Username} in session {SessionId} connecting from {IPAddress}", e.Error?.Message, e.Connection?.UserName, e.Port, e.Connection?.RemoteAddress);
		}
		else
		{
			Log.Error(e.Error, "User {Username} in session {SessionId} connecting from {IPAddress}", e.Connection?.UserName, e.Port, e.Connection?.RemoteAddress);
		}
	}

	private void onSessionClosed(object sender, ConnectEventArgs e)
	{
		Log.Debug("Client {Username} in session {SessionId} disconnected.", e.Connection.UserName, e.Connection.SessionId);

		// Only sessions whose user was set by AcceptUser are UserMountRoot instances, so other
		// users have nothing to unmount.
		if (e.Connection.User is UserMountRoot root)
		{
			root.UnmountAll();
		}

		_shellHandler.Configure(e.Connection);
	}
	
	private void onAuthorizing(object sender, FileOperationEventArgs e)
	{
		// The cast assumes the session user was set by AcceptUser; any other type throws
		// InvalidCastException here.
		var allowed = _pathAuthorizer.Authorize(e.SourcePath, e.Handler, e.Operation, ((UserMountRoot)e.Session).User);

		// A denied operation is refused with Deny; an allowed one goes through Allow.
		if (allowed == false)
		{
			e.Deny();
			return;
		}
		
		e.Allow();
	}

	private void onConnected(object sender, CommandContext e)
	{
		// Passes the command context and the authenticated user to the shell handler, relying on
		// the same UserMountRoot cast as onAuthorizing.
		_shellHandler.Handle(e, ((UserMountRoot)e.Request).User);
	}
}
