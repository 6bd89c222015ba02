/// <summary>Represents an endpoint of the socket connection.</summary>
public class ProtocolInfo
{
    /// <summary>
    /// Read on every property access, so both endpoints reflect this object's current values rather
    /// than a copy taken at construction.
    /// </summary>
    private readonly Endpoint              endpoint;
    /// <summary>Gets the local endpoint settings of this connection.</summary>
    public System.Net.EndPoint             LocalEndPoint { get { return endpoint.LocalEndPoint; } }
    /// <summary>Gets the remote endpoint settings of this connection.</summary>
    public System.Net.EndPoint             RemoteEndPoint { get { return endpoint.RemoteEndPoint; } }
    /// <summary>Initializes a new instance of the <see cref="ProtocolInfo" /> class.</summary>
    public ProtocolInfo(Endpoint endpoint)
      :
      base()
    {
        this.endpoint = endpoint;
    }
}
