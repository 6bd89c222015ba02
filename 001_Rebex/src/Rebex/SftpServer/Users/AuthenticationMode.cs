namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Whether a user may (Enabled), must (Required) or may not (Disabled) log in with a method
	/// (password or public key); stored as a number in the user database.
	/// </summary>
	public enum AuthenticationMode
	{
		Disabled = 0,
		Enabled = 1,
		Required = 2
	}
}
