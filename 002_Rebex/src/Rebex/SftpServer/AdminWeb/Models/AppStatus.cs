using Rebex.SftpServer.AdminWeb.Services;

namespace Rebex.SftpServer.AdminWeb.Models
{
	/// <summary>
	/// State of the server's configuration file, with the error text when it cannot be used.
	/// </summary>
	public class AppStatus
	{
		public AppStatus(ConfigFileStatus configStatus, string configErrorMessage)
		{
			ConfigStatus = configStatus;
			ConfigErrorMessage = configErrorMessage;
		}

		public ConfigFileStatus ConfigStatus { get; }

		public string ConfigErrorMessage { get; }
	}
}
