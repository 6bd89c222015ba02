namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Records a login attempt and tells whether the account is locked out.
	/// </summary>
	public interface IAccountLockoutService
	{
		UserLoginResult CheckLockoutStatus(string username, bool authenticated);
	}
}
