using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Sockets;

/// <summary>
/// Provides additional extensions to manage network addresses.
/// </summary>
internal static class NetworkEndPoints
{
	/// <summary>
	/// Determines whether the provided <see cref="IPAddress"/> contains specified current one.
	/// </summary>
	/// <param name="currentAddress">The current address.</param>
	/// <param name="containedAddress">The address to find in the current one.</param>
	/// <returns>
	///  <c>true</c> if the specified IP address contains other one; otherwise, <c>false</c>.
	/// </returns>
	public static bool AddressesEquivalent(IPAddress currentAddress, IPAddress containedAddress)
	{
		if (currentAddress.Equals(containedAddress))
		{
			return true;
		}

		if (currentAddress.Equals(IPAddress.Any))
		{
			return true;
		}

		if (containedAddress.Equals(IPAddress.Any))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Finds the endpoints that overlap an endpoint given before them.
	/// </summary>
	/// <param name="endpoints">The endpoints.</param>
	/// <returns></returns>
	public static ICollection<(int Index, IPEndPoint EndPoint)> DeduplicateEndPoints(IPEndPoint[][] endpoints)
	{
		// Each result keeps the index of its source group in the input array; null groups are
		// skipped.
		var distinctSockets = new List<(int, IPEndPoint)>();
		var processedSockets = new List<IPEndPoint>();

		for (var i = 0; i < endpoints.Length; i++)
		{
			if (endpoints[i] == null)
			{
				continue;
			}

			foreach (var endPoint in endpoints[i])
			{
				// An endpoint is returned when an endpoint seen before it, from any group, has the
				// same port and an equivalent address, so each overlap is reported at the later one.
				var differentEndPoint = processedSockets.Any(socket => socket.Port == endPoint.Port && AddressesEquivalent(socket.Address, endPoint.Address));

				if (differentEndPoint)
				{
					distinctSockets.Add((i, endPoint));
				}
				
				// Every endpoint is recorded, kept or not, so later duplicates are checked against
				// all earlier input.
				processedSockets.Add(endPoint);
			}
		}

		return distinctSockets;
	}

	/// <summary>
	/// Resolves the IP endpoint.
	/// </summary>
	/// <param name="address">The provided adddress.</param>
	/// <param name="port">The port.</param>
	/// <returns></returns>
	/// <exception cref="ArgumentNullException">
	/// address
	/// or
	/// Address cannot be empty
	/// </exception>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity", Justification = "Not supported by .NET Standard 2.1")]
	public static EndPoint ParseEndPoint(string address, int port)
	{
		if (address == null)
		{
			throw new ArgumentNullException(nameof(address));
		}

		// Null is checked first so it raises ArgumentNullException; empty or whitespace raises
		// ArgumentException.
		if (string.IsNullOrWhiteSpace(address))
		{
			throw new ArgumentException("Address cannot be empty");
		}

		// Only IPv4 and IPv6 literals become IPEndPoint; any other text falls through and is
		// treated as a host name.
		if (IPAddress.TryParse(address, out var ip))
		{
			if (ip.AddressFamily == AddressFamily.InterNetwork || ip.AddressFamily == AddressFamily.InterNetworkV6)
			{
				return new IPEndPoint(ip, port);
			}
		}

		return new DnsEndPoint(address, port);
	}
	
	/// <summary>
	/// Resolves the end points.
	/// </summary>
	/// <param name="endpoint">The provided endpoint.</param>
	/// <returns>The end points.</returns>
	public static Task<IPEndPoint[]> ResolveEndPoints(EndPoint endpoint)
	{
		return ResolveEndPoints(endpoint, false);
	}

	/// <summary>
	/// Resolves the end points to bind to.
	/// </summary>
	/// <param name="endpoint">The provided endpoints.</param>
	/// <returns>The end points.</returns>
	public static Task<IPEndPoint[]> ResolveEndPointsForBind(EndPoint endpoint)
	{
		return ResolveEndPoints(endpoint, true);
	}

	private static async Task<IPEndPoint[]> ResolveEndPoints(EndPoint endpoint, bool forBind)
	{
		// A non-DNS endpoint is returned as a one-element array; if it is not an IPEndPoint, that
		// element is null.
		if (!(endpoint is DnsEndPoint dnsEndpoint))
		{
			return new [] { endpoint as IPEndPoint };
		}

		var hostEntry = await Dns.GetHostEntryAsync(dnsEndpoint.Host);

		// For binding, every resolved address is used, of any family.
		if (forBind)
		{
			return hostEntry.AddressList.Select(forwardEndPoint => new IPEndPoint(forwardEndPoint, dnsEndpoint.Port)).ToArray();
		}

		try
		{
			// Outside binding, only IPv4 and IPv6 addresses are returned; a
			// SocketException from this lookup falls back to all addresses from the first lookup.
			var addressEntry = await Dns.GetHostEntryAsync(dnsEndpoint.Host);
			return addressEntry.AddressList.Where(address => address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
				.Select(address => new IPEndPoint(address, dnsEndpoint.Port)).ToArray();
		}
		catch (System.Net.Sockets.SocketException socketException)
		{
			Console.WriteLine(socketException);
			return hostEntry.AddressList.Select(forwardEndPoint => new IPEndPoint(forwardEndPoint, dnsEndpoint.Port)).ToArray();
		}
	}
}
