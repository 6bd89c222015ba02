/*
 * Decides which SSH user authentication methods to offer for a session and checks credentials
 * through the server's RaiseConnecting and RaiseAuthenticating calls. The constructor queries the
 * server once and fixes the offered methods; a user the server already accepts is held for the
 * "none" method. Password and public-key attempts can report partial success, after which the
 * other kind of method is demanded. Each success yields an AuthContinuation that opens subsystems
 * for the accepted user.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Rebex.Net;

/// <summary>
/// Authenticates an SSH user for the "ssh-connection" service.
/// </summary>
internal class SshUserAuthenticator : IAuthenticator
{
	private const string NoneMethod = "none";
	private const string PasswordMethod = "password";
	private const string KeyboardInteractiveMethod = "keyboard-interactive";
	private const string PublicKeyMethod = "publickey";

	private readonly Server3 server;
	private readonly ModuleSession module;
	private readonly SessionContext context;
	private readonly EndPoint remoteEndPoint;
	private readonly string serviceName;
	private readonly string userName;
	private readonly bool isConnectionService;
	private readonly string[] methods;
	private readonly ServerUser noneUser;
	/// <summary>
	/// Set once a partial success has led to demanding a further method, and passed back to the
	/// server on later attempts.
	/// </summary>
	private bool partialSuccess;

	public SshUserAuthenticator(Server3 server, ModuleSession module, SessionContext context, EndPoint remoteEndPoint, string serviceName, string userName)
	{
		this.server = server;
		this.module = module;
		this.context = context;
		this.remoteEndPoint = remoteEndPoint;
		this.serviceName = serviceName;
		this.userName = userName;
		// Must be assigned before LoadMethods runs, since LoadMethods offers nothing for other
		// services.
		this.isConnectionService = IsConnectionService(serviceName);
		ServerUser user;
		this.methods = LoadMethods(out user);
		this.noneUser = user;
	}

	private bool IsConnectionService(string service)
	{
		return service == "ssh-connection";
	}

	// Determines the authentication methods offered to the client.
	private string[] LoadMethods(out ServerUser user)
	{
		user = null;
		if (!isConnectionService)
			return new string[0];

		ServerUser connectedUser;
		// The server returns the methods allowed for this user and may already supply an accepted
		// user.
		AuthMethods2 allowed = server.RaiseConnecting(context, userName, out connectedUser);

		AuthFlags flags;
		SshServerHost host = module as SshServerHost;
		if (host != null)
			flags = host.Settings.AuthenticationMethods;
		else
			flags = AuthFlags.All;

		// When the Authenticated flag is set, only "none" is offered and the accepted user is kept
		// for the parameterless Authenticate.
		if ((allowed & AuthMethods2.Authenticated) == AuthMethods2.Authenticated)
		{
			user = connectedUser;
			return new string[] { NoneMethod };
		}

		List<string> list = new List<string>();
		// Password permission covers both password and keyboard-interactive, each still subject to
		// the host flags. For example, allowed Password|PublicKey with host flags of Password only
		// offers just password.
		if ((allowed & AuthMethods2.Password) == AuthMethods2.Password)
		{
			if ((flags & AuthFlags.Password) != 0)
				list.Add(PasswordMethod);
			if ((flags & AuthFlags.KeyboardInteractive) != 0)
				list.Add(KeyboardInteractiveMethod);
		}

		if ((allowed & AuthMethods2.PublicKey) == AuthMethods2.PublicKey && (flags & AuthFlags.PublicKey) != 0)
			list.Add(PublicKeyMethod);

		return list.ToArray();
	}

	bool IAuthenticator.IsSupported()
	{
		return isConnectionService;
	}

	string[] IAuthenticator.GetMethods()
	{
		return methods;
	}

	AuthResult IAuthenticator.Authenticate()
	{
		if (!isConnectionService)
			return null;

		ServerUser user = noneUser;
		if (user != null)
			return new AuthContinuation(module, context, user);

		return null;
	}

	IInteractiveAuth IAuthenticator.StartKeyboardInteractive()
	{
		return null;
	}

	bool IAuthenticator.ChangePassword(string oldPassword, string newPassword)
	{
		return false;
	}

	AuthenticationRequirement IAuthenticator.Authenticate(string password)
	{
		if (!isConnectionService)
			return null;

		// The current partial state goes to the server by reference. The server's updated value is
		// only kept when a public key can still be demanded.
		bool partial = partialSuccess;
		ServerUser user = server.RaiseAuthenticating(context, userName, password, null, ref partial);
		if (user != null)
			return new AuthenticationRequirement(new AuthContinuation(module, context, user));

		if (!partial)
			return null;

		// After a partial password success the client must continue with a public key, but only if
		// that method was offered.
		if (Array.IndexOf(methods, PublicKeyMethod) >= 0)
		{
			partialSuccess = true;
			return new AuthenticationRequirement(new string[] { PublicKeyMethod });
		}

		return null;
	}

	bool IAuthenticator.CanAuthenticate(SshPublicKey key)
	{
		return isConnectionService;
	}

	AuthenticationRequirement IAuthenticator.Authenticate(SshPublicKey key)
	{
		if (!isConnectionService)
			return null;

		bool partial = partialSuccess;
		ServerUser user = server.RaiseAuthenticating(context, userName, null, key, ref partial);
		if (user != null)
			return new AuthenticationRequirement(new AuthContinuation(module, context, user));

		if (!partial)
			return null;

		// After a partial key success, whichever password-type methods were offered are demanded.
		// If neither was offered, the attempt fails with null.
		List<string> remaining = new List<string>();
		if (Array.IndexOf(methods, PasswordMethod) >= 0)
			remaining.Add(PasswordMethod);
		if (Array.IndexOf(methods, KeyboardInteractiveMethod) >= 0)
			remaining.Add(KeyboardInteractiveMethod);

		if (remaining.Count > 0)
		{
			partialSuccess = true;
			return new AuthenticationRequirement(remaining.ToArray());
		}

		return null;
	}

	/// <summary>
	/// Result of a successful authentication that opens subsystems for the user.
	/// </summary>
	internal class AuthContinuation : AuthResult
	{
		private readonly ModuleSession module;
		private readonly SessionContext context;
		private readonly ServerUser user;

		public AuthContinuation(ModuleSession module, SessionContext context, ServerUser user)
		{
			this.module = module;
			this.context = context;
			this.user = user;
		}

		ChannelResult AuthResult.OpenSubsystem(string name, string argument, out string error)
		{
			// The accepted user and context are passed to the module with each subsystem request.
			return module.OpenSubsystem(user, context, name, out error);
		}

		bool AuthResult.TryOpenSubsystem(string name, int channelId, Action<ChannelResult> callback)
		{
			return module.TryOpenSubsystem(user, context, name, channelId, callback);
		}

		object AuthResult.GetUser()
		{
			return user;
		}
	}
}
