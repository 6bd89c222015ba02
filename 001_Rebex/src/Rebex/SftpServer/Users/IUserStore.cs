using System.Collections.Generic;

namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Stores the users of the server; it finds them as <see cref="IUserLocator"/> does.
	/// </summary>
	public interface IUserStore : IUserLocator
	{
		void AddUser(User user);

		IReadOnlyCollection<User> AllUsers();

		User GetUser(string username);

		bool TryRemoveUser(string username);

		void UpdateUser(User user);
	}
}
