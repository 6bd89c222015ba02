using System.Net;
using Rebex.Net;

namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Authenticates the users of the server by password or public key.
	/// </summary>
	public interface IUserAuthenticator
	{
		AuthenticationMethods SupportedAuthenticationMethods { get; }

		UserLoginResult Authenticate(string username, string password, SshPublicKey publicKey, IPAddress clientAddress, out User user);
	}
}
