using System.Net;
using System.Net.Sockets;

/// <summary>
/// Socket helpers: error codes in their Windows Sockets numbering, and the local host name.
/// </summary>
internal static class EndPointResolver
{
	/// <summary>
	/// The Windows Sockets number of the error (10053 for an aborted connection, 10054 for a reset
	/// one...), whatever the platform's native code is.
	/// </summary>
	public static int GetErrorCode(SocketException error)
	{
		return (int)error.SocketErrorCode;
	}

	public static string GetLocalHostName()
	{
		return Dns.GetHostName();
	}
}
