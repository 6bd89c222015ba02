using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Decides the authentication of one user for one service.
/// </summary>
internal interface IAuthHandler
{
	// True when the requested service is one the server runs.
	bool IsPublicKeyPreferred();

	string[] AvailableAuthMethods();

	// "none" method.
	AuthToken GetNextAuthenticatable();

	// "keyboard-interactive" method.
	IAuthPrompt GetAuthenticatable();

	bool Practice(string authMethod, string partialSuccessResult);

	// "password" method.
	AuthenticationOptions GetNextAuthenticatable(string password);

	// "publickey" method without a signature: may the key be used?
	bool BeginPublicKeyAuthentication(SshPublicKey key);

	// "publickey" method with a verified signature.
	AuthenticationOptions GetNextAuthenticatable(SshPublicKey key);
}
