namespace Rebex.SftpServer.AdminWeb.Services
{
	/// <summary>
	/// What the configuration repository found in the server's configuration file.
	/// </summary>
	public enum ConfigFileStatus
	{
		OK,
		Missing,
		Unparseable,
		WithErrors,
	}
}
