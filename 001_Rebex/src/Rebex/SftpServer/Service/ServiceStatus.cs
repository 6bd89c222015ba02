namespace Rebex.SftpServer.Service
{
	/// <summary>
	/// State of an installed service as the programs report it; the default value is no state, so
	/// Started and Stopped differ from it.
	/// </summary>
	public enum ServiceStatus
	{
		Unknown = 0,
		NotFound = 1,
		Stopped = 2,
		Starting = 3,
		Started = 4,
		Stopping = 5
	}
}
