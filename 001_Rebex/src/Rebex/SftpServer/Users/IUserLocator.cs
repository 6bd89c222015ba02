namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Finds users by name (case-insensitive).
	/// </summary>
	public interface IUserLocator
	{
		User this[string username] { get; }

		bool TryGetUser(string username, out User user);

		bool UserExists(string username);

		int CountUsers();
	}
}
