using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Decides the authentication of one user for one service.
/// </summary>
internal interface IAuthHandler
{
	// True when the requested service is one the server runs.
	bool SupportsService();

	string[] GetAuthenticationMethods();

	// "none" method.
	AuthToken Authenticate();

	// "keyboard-interactive" method: a prompt of the handler's own, or null.
	IAuthPrompt GetKeyboardInteractivePrompt();

	bool ChangePassword(string password, string newPassword);

	// "password" method.
	AuthenticationOptions Authenticate(string password);

	// "publickey" method: may the key be used?
	bool IsKeyAccepted(SshPublicKey key);

	// "publickey" method with a verified signature.
	AuthenticationOptions Authenticate(SshPublicKey key);
}
