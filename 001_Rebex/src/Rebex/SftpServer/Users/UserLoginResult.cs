namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Outcome of a login attempt.
	/// </summary>
	public enum UserLoginResult
	{
		Success = 0,
		InvalidUsernameOrPassword = 1,
		AccountLocked = 2
	}
}
