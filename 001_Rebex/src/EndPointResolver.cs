using System;
using System.Linq;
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

	/// <summary>
	/// Resolves a host name (or a literal address) to its addresses.
	/// </summary>
	public static IPHostEntry GetHostEntry(string host)
	{
		return Dns.GetHostEntry(host);
	}

	public static string GetLocalHostName()
	{
		return Dns.GetHostName();
	}

	/// <summary>
	/// The end point of a literal IP address, or null when the host is a name that has to be
	/// resolved first.
	/// </summary>
	public static IPEndPoint ParseEndPoint(string host, int port)
	{
		IPAddress address;
		if (IPAddress.TryParse(host, out address))
			return new IPEndPoint(address, port);
		return null;
	}

	/// <summary>
	/// Starts resolving a host name; the callback ends it with EndGetHostEntry.
	/// </summary>
	public static IAsyncResult BeginGetHostEntry(string host, AsyncCallback callback)
	{
		return Dns.BeginGetHostEntry(host, callback, null);
	}

	public static IPHostEntry EndGetHostEntry(IAsyncResult result)
	{
		return Dns.EndGetHostEntry(result);
	}

	/// <summary>
	/// The end point of the host's first IPv4 address, or of its first address when it has no
	/// IPv4 one.
	/// </summary>
	public static IPEndPoint SelectEndPoint(IPHostEntry entry, int port)
	{
		IPAddress address = entry.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
			?? entry.AddressList.FirstOrDefault();
		if (address == null)
			throw new SocketException((int)SocketError.HostNotFound);
		return new IPEndPoint(address, port);
	}
}
