/*
 * Pairs a remote network endpoint with the protocol channel serving it.
 */
using System.Net;

public class RemoteEndpoint
{
    public EndPoint EndPoint { get; private set; }
    public ProtocolBase Channel { get; private set; }

    internal RemoteEndpoint(EndPoint endPoint, ProtocolBase channel)
    {
        EndPoint = endPoint;
        Channel = channel;
    }

    /// <summary>
    /// For a null endpoint or any non-IP endpoint type, Address yields null and Port yields 0,
    /// checked afresh on each access.
    /// </summary>
    internal IPAddress Address
    {
        get
        {
            var remoteEP2 = EndPoint as IPEndPoint;
            if (remoteEP2 != null)
                return remoteEP2.Address;
            return null;
        }
    }

    internal int Port
    {
        get
        {
            var remoteEP2 = EndPoint as IPEndPoint;
            if (remoteEP2 != null)
                return remoteEP2.Port;
            return 0;
        }
    }
}
