namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Whether a user may, must or may not sign in with a given method.
	/// </summary>
	public enum AuthenticationMode
	{
		Disabled = 0,
		Enabled = 1,
		Required = 2,
	}
}
