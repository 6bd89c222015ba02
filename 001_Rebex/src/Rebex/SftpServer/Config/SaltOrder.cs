namespace Rebex.SftpServer.Config
{
	/// <summary>
	/// Order in which the salt and the password are hashed; stored as a number in the fourth part of
	/// a serialized hash (a hash of three parts is salt first).
	/// </summary>
	public enum SaltOrder
	{
		SaltThenPassword = 0,
		PasswordThenSalt = 1
	}
}
