using System.IO;

/// <summary>
/// The peer closed the connection: the lower layer channel gave no more bytes.
/// </summary>
internal class ConnectionClosedException : IOException
{
	public ConnectionClosedException()
		: base("The connection was closed by the remote end.")
	{
	}
}
