/*
 * Runs the server side of SSH user authentication for one session. TryAuthenticate receives each
 * client request or keyboard-interactive reply and passes it to a handler for the password,
 * keyboard-interactive, none or public-key method. It returns true while authentication is still
 * going on and false once a success reply has been sent. Per-user state is kept between calls: the
 * authenticator from the factory, the methods still allowed and the attempt budget. After a
 * success, CreateRequest opens the requested service with the stored result.
 */
using System.Collections.Generic;
using System.Net;
using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;
using CertificateKeyAlgorithm = Rebex.Security.Certificates.KeyAlgorithm;

internal class UserAuthClient : UserAuthenticator
{
	private readonly ServerSession _session;
	private readonly AuthenticatorFactory _authenticatorFactory;
	private readonly ConnectionSettings _config;
	private bool _initInfoSent;
	private string? _userName;
	private string? _serviceName;
	private List<string>? _authenticationMethods;
	private AuthResult? _result;
	private IAuthenticator? _authenticator;
	private IInteractiveAuth? _interactiveAuth;
	/// <summary>
	/// Counts down the counted failures that remain; only FailureBySecondary lowers it.
	/// </summary>
	private int _howmanyAttemps;
	private string? _userBanner;

	/// <summary>
	/// Carriage returns are removed and the text is trimmed. An empty or null result clears the
	/// banner; anything else gets one trailing newline, so "Welcome\r\n" is stored as "Welcome\n".
	/// </summary>
	public void SetBanner(string userBanner)
	{
		// remove all \r from message
		if (userBanner != null)
		{
			userBanner = userBanner.Replace("\r", "").Trim();
		}

		if (string.IsNullOrEmpty(userBanner))
		{
			_userBanner = null;
			return;
		}

		_userBanner = userBanner + "\n";
	}

	/// <summary>
	/// This is only valid after a success reply has set _result; before that it disconnects the
	/// session.
	/// </summary>
	public override MessageHandlerBase CreateRequest()
	{
		if (_result is null)
		{
			throw new SshException2(true, DisconnectReason.APPLICATION_ERROR, "Not authenticated yet.");
		}

		return _session.OpenService(_serviceName!, _result);
	}

	public override string Banner => _userName!;

	public UserAuthClient(
		ServerSession session,
		AuthenticatorFactory authenticatorFactory,
		ConnectionSettings config)
	{
		_session = session;
		_authenticatorFactory = authenticatorFactory;
		_config = config;
		// A MaxAttempts of zero or less is replaced by 32767, which in practice sets no limit on
		// failed attempts.
		_howmanyAttemps = session.MaxAttempts;

		if (_howmanyAttemps <= 0)
		{
			_howmanyAttemps = 32767;
		}
	}

	public override bool TryAuthenticate(SshPacketType packetType, PacketWriter packet)
	{
		if (packetType == SshPacketType.SSH_MSG_USERAUTH_REQUEST)
		{
			var request = new UserAuthRequestPacket2(packet);
			return ProcessUserAuthRequest(request);
		}

		// An info response is accepted only while a keyboard-interactive exchange is running; any
		// other packet disconnects the session.
		if (packetType == SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE && _interactiveAuth != null)
		{
			var response = new InfoResponsePacket(packet);
			return ProcessUserAuthInfoResponse(response);
		}

		throw new SshException2(true, DisconnectReason.PROTOCOL_ERROR, "Unexpected packet.");
	}

	private bool ProcessUserAuthRequest(UserAuthRequestPacket2 req)
	{
		EndPoint remoteEndPoint = _session.Context.RemoteEndPoint;
		// A change of user or service starts over with a new authenticator, a fresh method list
		// and no pending keyboard-interactive state. Repeated requests for the same pair keep the
		// list, so a method removed after partial success stays unavailable.
		if (_userName != req.UserName || _serviceName != req.ServiceName)
		{
			_authenticator = _authenticatorFactory.CreateAuthenticator(_session, remoteEndPoint, req.ServiceName, req.UserName);
			if (_authenticator is null)
			{
				throw new SshException2(true, DisconnectReason.APPLICATION_ERROR, "Authentication is not possible.");
			}

			_userName = req.UserName;
			_serviceName = req.ServiceName;

			if (_interactiveAuth != null)
			{
				_interactiveAuth.ReleaseSupportResources();
				_interactiveAuth = null;
			}

			_session.WriteLog(LogLevel.Debug, "Starting authentication as '{0}' for '{1}'.", _userName, _serviceName);

			_authenticationMethods = new List<string>(
				_authenticator.GetAuthenticationMethods()
			);
		}

		if (!_authenticator!.IsServiceAvailable())
		{
			throw new SshException2(true, DisconnectReason.SERVICE_NOT_AVAILABLE, "Unsupported service.");
		}

		// The banner is sent at most once, just before the reply to the first request.
		if (!_initInfoSent)
		{
			if (_userBanner != null)
			{
				var banner = new BannerMessagePacket(_userBanner);
				_session.SendPacket(banner, null);
			}

			_initInfoSent = true;
		}

		var methodName = req.MethodName;
		if (methodName != null)
		{
			// A method that is not offered, or that was already used, becomes an empty name and
			// gets the uncounted failure reply at the end of the chain.
			if (!_authenticationMethods!.Contains(methodName))
			{
				methodName = "";
			}
		}

		if (methodName == PasswordMethod)
		{
			var password = req.Password;

			var newPassword = req.NewPassword;
			// On a password change, the new password is the one that gets authenticated, but only
			// if the authenticator accepts the change.
			if (newPassword != null)
			{
				if (!_authenticator.IsPasswordChangeSupported(password, newPassword))
				{
					FailureBySecondary();
					return true;
				}
				_session.WriteLog(LogLevel.Debug, "Password changed for '{0}'.", _userName);
				password = newPassword;
			}

			var result = _authenticator.Authenticate(password);
			if (result is null)
			{
				_session.WriteLog(LogLevel.Debug, "Invalid password for '{0}'.", _userName);
				FailureBySecondary();
				return true;
			}

			// After partial success the failure reply carries the partial-success flag and the
			// remaining methods; the client must then go on with one of those.
			_authenticationMethods!.Remove(PasswordMethod);

			if (result.HasAdditionalMethods)
			{
				_session.WriteLog(LogLevel.Debug, "Partially authenticated '{0}'.", _userName);
				_session.SendPacket(new UserAuthFailurePacket(true, result.AdditionalMethods), null);
				return true;
			}

			_result = result.Provider;
			_session.SendPacket(new UserAuthSuccessPacket(), null);
			return false;
		}

		if (methodName == KeyboardInteractiveMethod)
		{
			// If the authenticator has no interactive handler of its own, a single "Password: "
			// prompt is built on top of password authentication.
			_interactiveAuth = _authenticator.StartKeyboardInteractiveAuthentication();
			if (_interactiveAuth == null)
			{
				_interactiveAuth = new PasswordPromptHandler(_authenticator, _serviceName!, _userName!);
			}

			AuthenticateKeyboardInteractive();
			return true;
		}

		if (methodName == NoneMethod)
		{
			_result = _authenticator.Authenticate();
			if (_result is null)
			{
				FailureByMain();
				return true;
			}

			_session.SendPacket(new UserAuthSuccessPacket(), null);
			return false;
		}

		// A request with no method name uses up an attempt, while an unknown name does not.
		if (methodName is null)
		{
			FailureBySecondary();
			return true;
		}

		if (methodName != PublicKeyMethod)
		{
			FailureByMain();
			return true;
		}

		// Each elliptic-curve algorithm is accepted only when the platform reports support for its
		// curve. Certificate, DSS and RSA pass without a check, and any other algorithm gets a
		// failure reply.
		SshHostKeyAlgorithm keyAlgorithm = SshPublicKey.ToPublicKeyAlgorithm(req.AlgorithmName);
		if (keyAlgorithm == SshHostKeyAlgorithm.ECDsaNistP256)
		{
			if (!KeyAgreement.IsCurveSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0))
			{
				FailureByMain();
				return true;
			}
		}
		else if (keyAlgorithm == SshHostKeyAlgorithm.ECDsaNistP384)
		{
			if (!KeyAgreement.IsCurveSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0))
			{
				FailureByMain();
				return true;
			}
		}
		else if (keyAlgorithm == SshHostKeyAlgorithm.ECDsaNistP521)
		{
			if (!KeyAgreement.IsCurveSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0))
			{
				FailureByMain();
				return true;
			}
		}
		else if (keyAlgorithm == SshHostKeyAlgorithm.ED25519)
		{
			if (!KeyAgreement.IsCurveSupported(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0))
			{
				FailureByMain();
				return true;
			}
		}
		else if (keyAlgorithm != SshHostKeyAlgorithm.Certificate && keyAlgorithm != SshHostKeyAlgorithm.DSS && keyAlgorithm != SshHostKeyAlgorithm.RSA)
		{
			FailureByMain();
			return true;
		}

		var blob = req.PublicKey;
		SshPublicKey key;
		// For a certificate, the key algorithm inside it must match the one derived from the
		// request's algorithm name. For a plain key, the parsed key type must match the declared
		// algorithm. A mismatch disconnects the session.
		if (keyAlgorithm == SshHostKeyAlgorithm.Certificate)
		{
			var certificate = new Certificate(blob);
#pragma warning disable CA1416
			key = new SshPublicKey(certificate);
#pragma warning restore CA1416
			if (certificate.KeyAlgorithm != ToCertificateKeyAlgorithm(req.AlgorithmName))
			{
				throw new SshException2(true, DisconnectReason.PROTOCOL_ERROR, "Unexpected key algorithm.");
			}
		}
		else
		{
			key = new SshPublicKey(blob);
			if (key.KeyAlgorithm != keyAlgorithm)
			{
				throw new SshException2(true, DisconnectReason.PROTOCOL_ERROR, "Unexpected key algorithm.");
			}
		}

		var sig = req.Signature;
		// Without a signature the request only asks whether the key would be accepted. An
		// unsupported key then gets an uncounted failure, and a supported one gets PK_OK. With a
		// signature, an unsupported key uses up an attempt.
		if (_authenticator.IsPublicKeySupported(key) == false)
		{
			if (sig is null)
			{
				FailureByMain();
			}
			else
			{
				FailureBySecondary();
			}

			return true;
		}
		else if (sig is null)
		{
			_session.SendPacket(new PublicKeyOkPacket(req.AlgorithmName, blob), null);
			return true;
		}

		// client has sent a signature => we must check it
		var infoBuf = new PacketWriter();
		infoBuf.WriteBinary(_session.SessionId);
		infoBuf.WriteUInt8((byte)50);
		infoBuf.WriteString(_userName);
		infoBuf.WriteString(_serviceName);
		infoBuf.WriteString(req.MethodName);
		infoBuf.WriteBool(true);
		infoBuf.WriteString(req.AlgorithmName);
		infoBuf.WriteBinary(blob);
		var info = infoBuf.ToArray();
		if (!key.VerifySignature(info, sig, req.AlgorithmName))
		{
			_session.WriteLog(LogLevel.Debug, "Invalid signature of '{0}'.", _userName);
			FailureBySecondary();
			return true;
		}

		// signature ok
		var publicKeyAuthResult = _authenticator.Authenticate(key);
		if (publicKeyAuthResult is null)
		{
			_session.WriteLog(LogLevel.Debug, "Unable to authenticate '{0}' using a private key.", _userName);
			FailureBySecondary();
			return true;
		}

		_authenticationMethods!.Remove(PublicKeyMethod);

		if (publicKeyAuthResult.HasAdditionalMethods)
		{
			_session.WriteLog(LogLevel.Debug, "Partially authenticated '{0}'.", _userName);
			_session.SendPacket(new UserAuthFailurePacket(true, publicKeyAuthResult.AdditionalMethods), null);
			return true;
		}

		_result = publicKeyAuthResult.Provider;
		_session.SendPacket(new UserAuthSuccessPacket(), null);
		return false;
	}

	/// <summary>
	/// Maps x509v3 algorithm names to certificate key types; any other name maps to Unsupported,
	/// which never equals a parsed certificate's algorithm.
	/// </summary>
	private CertificateKeyAlgorithm ToCertificateKeyAlgorithm(string keyAlgorithm)
	{
		if (keyAlgorithm == "x509v3-sign-dss")
		{
			return CertificateKeyAlgorithm.DSA;
		}

		if (keyAlgorithm == "x509v3-sign-rsa" || keyAlgorithm == "x509v3-sign-rsa-sha256@ssh.com")
		{
			return CertificateKeyAlgorithm.RSA;
		}

		return CertificateKeyAlgorithm.Unsupported;
	}

	/// <summary>
	/// Lists the methods still allowed without using up an attempt.
	/// </summary>
	private void FailureByMain()
	{
		_session.SendPacket(new UserAuthFailurePacket(false, _authenticationMethods!.ToArray()), null);
	}

	/// <summary>
	/// Each call uses one attempt. When the count reaches zero the session is disconnected instead
	/// of getting a reply, so with MaxAttempts 3 the third counted failure disconnects.
	/// </summary>
	private void FailureBySecondary()
	{
		if (--_howmanyAttemps <= 0)
		{
			throw new SshException2(true, true, DisconnectReason.APPLICATION_ERROR, "Too many authentication attempts.");
		}

		FailureByMain();
	}

	/// <summary>
	/// An accepted response with no result yet means the handler wants another round, so a new
	/// query is sent.
	/// </summary>
	private bool ProcessUserAuthInfoResponse(InfoResponsePacket res) // "keyboard-interactive" subsequent packets 
	{
		if (!_interactiveAuth!.SetInteractiveResponse(res.Responses))
		{
			_session.WriteLog(LogLevel.Debug, "Response from '{0}' not accepted.", _userName);
			FailureBySecondary();
			return true;
		}

		// authentication OK
		var authResult = _interactiveAuth.GetValidAuthenticatonResult();
		if (authResult is null)
		{
			AuthenticateKeyboardInteractive();
			return true;
		}

		_authenticationMethods!.Remove(KeyboardInteractiveMethod);

		if (authResult.HasAdditionalMethods)
		{
			_session.WriteLog(LogLevel.Debug, "Partially authenticated '{0}'.", _userName);
			_session.SendPacket(new UserAuthFailurePacket(true, authResult.AdditionalMethods), null);
			return true;
		}

		_result = authResult.Provider;
		_session.SendPacket(new UserAuthSuccessPacket(), null);
		return false;
	}

	/// <summary>
	/// Builds the prompts from the current handler and sends them as an info request.
	/// </summary>
	private void AuthenticateKeyboardInteractive()
	{
		_interactiveAuth!.GetInteractiveQuery(
			out var name, out var instruction, out var prompt, out var echo
		);
		_session.SendPacket(new InfoRequestPacket(name, instruction, prompt, echo), null);
	}

	/// <summary>
	/// Presents password authentication as a keyboard-interactive exchange with one prompt and one
	/// answer.
	/// </summary>
	private class PasswordPromptHandler : IInteractiveAuth
	{
		private readonly IAuthenticator _authenticator;
		private readonly string _serviceName;
		private readonly string _userName;
		private bool initialized;
		private AuthenticationRequirement? _result;

		public PasswordPromptHandler(IAuthenticator authenticator, string serviceName, string userName)
		{
			_authenticator = authenticator;
			_serviceName = serviceName;
			_userName = userName;
		}

		void IInteractiveAuth.GetInteractiveQuery(out string name, out string instruction, out string[] prompt, out bool[] echo)
		{
			// Only the first call returns a prompt. echo is a one-element array left false, so the
			// password is not echoed. Later calls return nulls.
			if (!initialized)
			{
				initialized = true;
				name = "";
				instruction = "";
				prompt = new string[] { "Password: " };
				echo = new bool[1];
				return;
			}

			name = null;
			instruction = null;
			prompt = null;
			echo = null;
		}

		AuthenticationRequirement IInteractiveAuth.GetValidAuthenticatonResult()
		{
			return _result;
		}

		bool IInteractiveAuth.SetInteractiveResponse(string[] responses)
		{
			// Exactly one answer is accepted, and only while no result is stored. A second
			// response after a success is rejected.
			if (responses.Length != 1 || _result != null)
			{
				return false;
			}

			string keyboardPassword = responses[0];
			_result = _authenticator.Authenticate(keyboardPassword);
			return _result != null;
		}

		/// <summary>
		/// Clearing the result lets a new response be accepted again.
		/// </summary>
		void IInteractiveAuth.ReleaseSupportResources() => _result = null;
	}
}
