namespace Rebex.SftpServer.AdminWeb.Models
{
	/// <summary>
	/// The log files the web administration can show: its own, the server's access (audit) log and
	/// the server's log.
	/// </summary>
	public enum LogType
	{
		WebAdmin,
		Access,
		Server,
	}
}
