/// <summary>
/// Holds the fixed English texts for socket, SOCKS4, SOCKS5, HTTP proxy and timeout errors as
/// compile-time constants, so each text is defined in one place. The class has no state; the
/// members are read through the type name.
/// </summary>
internal class SocketErrorMessages
{
    public const string ControlSocketNotConnected = "Control socket is not connected.";
    public const string SocketNotConnected = "Socket is not connected.";
    public const string SocketAlreadyConnectedOrListening = "The socket is already connected or listening.";
    public const string SocketNotListening = "The socket is not listening.";
    public const string SocketNoLongerAccepting = "The socket is no longer accepting connections.";
    public const string UnsupportedProtocol = "Unsupported protocol.";
    public const string UnsupportedEndpoint = "Unsupported endpoint.";
    public const string OperationNotAllowedInState = "Operation is not allowed in the current state.";
    public const string HostnameResolutionFailed = "Unable to resolve hostname.";
    public const string ControlSocketTypeMismatch = "A socket of a same socket type and settings must be used as a control socket.";
    public const string OnlyStreamSocketsSupported = "Only stream sockets are supported.";
    public const string NonBlockingNotSupported = "Non-blocking sockets are not supported.";
    public const string OnlyTcpSocketsSupported = "Only TCP sockets are supported.";
    public const string SocketClosed = "Socket has been closed.";
    public const string SocketAlreadyClosed = "The socket has been already closed.";
    /// <summary>
    /// A single message covers both SOCKS versions rejecting IPv6.
    /// </summary>
    public const string Socks4Socks5NoIPv6 = "Socks4/Socks5 does not support IPv6 protocol.";
    /// <summary>
    /// Format string with one placeholder, {0}, to be filled with string.Format; for example, a
    /// value of 91 yields "Socks4 request failed with code 91."
    /// </summary>
    public const string Socks4RequestFailedFormat = "Socks4 request failed with code {0}.";
    public const string GeneralServerFailure = "General server failure.";
    public const string ConnectionNotAllowedByRuleset = "Connection not allowed by ruleset.";
    public const string NetworkUnreachable = "Network unreachable.";
    public const string HostUnreachable = "Host unreachable.";
    public const string ConnectionRefused = "Connection refused.";
    public const string TtlExpired = "TTL expired.";
    public const string CommandNotSupported = "Command not supported.";
    public const string AddressTypeNotSupported = "Address type not supported.";
    public const string UnknownError = "Unknown error.";
    /// <summary>
    /// This message and the next two distinguish the address kinds a SOCKS reply can carry: a
    /// domain name, an IPv6 address, or an unrecognized type.
    /// </summary>
    public const string ServerReturnedDomainName = "Server returned domain name, but IPv4 address was expected.";
    public const string ServerReturnedIPv6Address = "Server returned IPv6 address, which is not supported yet.";
    public const string UnknownAddressType = "Unknown address type.";
    public const string InvalidSocks5Response = "Invalid Socks5 response.";
    public const string AuthenticationFailed = "Authentication failed.";
    public const string NoAcceptableAuthMethod = "No acceptable authentication method found.";
    public const string Socks5NotSupportedByServer = "Socks5 not supported by the Socks server.";
    public const string HttpProxyMethodNotSupported = "This method is not supported by a HTTP proxy.";
    public const string InvalidHttpResponse = "Invalid HTTP response.";
    /// <summary>
    /// The placeholders are out of order, because argument {1} is printed first. Formatting with
    /// ("Forbidden", 403) yields "Error 403 returned by a HTTP proxy (Forbidden)."
    /// </summary>
    public const string HttpProxyErrorFormat = "Error {1} returned by a HTTP proxy ({0}).";
    public const string IncompleteDataBlockSent = "An incomplete block of data was sent.";
    /// <summary>
    /// Two separate texts are kept: one for a connection attempt that timed out and one for any
    /// other timed-out operation.
    /// </summary>
    public const string ConnectionAttemptTimedOut = "Connection attempt timed out.";
    public const string OperationTimedOut = "An operation timed out.";
    /// <summary>
    /// The constructor does nothing beyond the base call, and instances carry no data, since const
    /// members belong to the type.
    /// </summary>
    public SocketErrorMessages()
      :
      base()
    {
    }
}
