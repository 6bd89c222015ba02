using System.Collections.Generic;

namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Stores the users of the server.
	/// </summary>
	public interface IUserStore
	{
		void AddUser(User user);

		IReadOnlyCollection<User> AllUsers();

		int CountUsers();

		User GetUser(string username);

		bool TryGetUser(string username, out User user);

		bool TryRemoveUser(string username);

		void UpdateUser(User user);

		bool UserExists(string username);
	}
}
