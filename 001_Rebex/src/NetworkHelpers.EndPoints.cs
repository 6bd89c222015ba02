using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

internal static partial class NetworkHelpers
{
    /// <summary>
    /// The IP endpoints an endpoint stands for: an IP endpoint itself, or each IPv4 and IPv6
    /// address a host name resolves to, with the endpoint's port. When the name does not resolve,
    /// <paramref name="throwOnFailure"/> decides between an exception and no endpoints.
    /// </summary>
    private static async Task<IPEndPoint[]> GetIPEndPointsAsync(EndPoint endPoint, bool throwOnFailure)
    {
        if (endPoint == null) throw new ArgumentNullException(nameof(endPoint));

        switch (endPoint)
        {
            case IPEndPoint ip:
                return new[] { ip };
            case DnsEndPoint dns:
                try
                {
                    var addresses = await Dns.GetHostAddressesAsync(dns.Host).ConfigureAwait(false);
                    return addresses
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6)
                        .Select(a => new IPEndPoint(a, dns.Port))
                        .ToArray();
                }
                catch (SocketException) when (!throwOnFailure)
                {
                    return Array.Empty<IPEndPoint>();
                }
            default:
                throw new NotSupportedException("Unsupported endpoint type: " + endPoint.GetType().Name);
        }
    }
}
