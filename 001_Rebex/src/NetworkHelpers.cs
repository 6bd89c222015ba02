using System.Net;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;

internal static partial class NetworkHelpers
{
    public static bool IsSameAddress(IPAddress address, IPAddress other) => address.Equals(other) || (address.Equals(IPAddress.Any) || other.Equals(IPAddress.Any));

    public static ICollection<(int Row, IPEndPoint Endpoint)> FlattenEndPoints(IPEndPoint[][] rows)
    {
        var conflicts = new List<(int Row, IPEndPoint Endpoint)>();
        var seen = new List<IPEndPoint>();

        for (int i = 0; i < rows.Length; i++)
        {
            if (rows[i] == null) continue;

            IPEndPoint[] endpoints = rows[i];
            for (var j = 0; j < endpoints.Length; j++)
            {
                var e = endpoints[j];

                bool isDuplicate = seen.Any(s => s.Port == e.Port && NetworkHelpers.IsSameAddress(s.Address, e.Address));
                if (isDuplicate)
                {
                    conflicts.Add((i, e));
                }

                seen.Add(e);
            }
        }

        return conflicts;
    }

    public static EndPoint CreateEndPoint(string address, int port)
    {
        if (address == null) throw new ArgumentNullException(nameof(address));
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("Address cannot be empty");
        }

        IPAddress parsed;
        // Only IPv4 and IPv6 literals become IPEndPoint; host names and any other text fall
        // through to DnsEndPoint.
        if (IPAddress.TryParse(address, out parsed) && (parsed.AddressFamily == AddressFamily.InterNetwork ||
                                                        parsed.AddressFamily == AddressFamily.InterNetworkV6))
        {
            return new IPEndPoint(parsed, port);
        }

        return new DnsEndPoint(address, port);
    }

    public static Task<IPEndPoint[]> ResolveEndPoints(EndPoint endPoint) => GetIPEndPointsAsync(endPoint, false);

    public static Task<IPEndPoint[]> ResolveEndPointsWithFlag(EndPoint endPoint) => GetIPEndPointsAsync(endPoint, true);
}
