namespace Rebex.Net
{
	/// <summary>
	/// Makes the sockets a connection is opened over.
	/// </summary>
	public interface ISocketFactory
	{
		Endpoint CreateSocket();
	}
}
