/*
 * Static helpers for socket connections: they pick a socket factory that carries a log writer,
 * report a socket's state, resolve a host name to addresses, give the host text of an endpoint and
 * spot timeouts in an exception chain. No state is shared. ResolveHostAddresses relies on
 * GetOrderedAddresses to filter and order the lookup result; the other methods stand alone.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.IO;
using Rebex.Net;

internal static class NetworkHelpers 
{
    /// <summary>
    /// A non-null factory that is not a Proxy is returned as given and gets no log writer. A Proxy
    /// factory is replaced by the result of its sfv(), which then gets the writer. A null factory
    /// yields a new Proxy with the writer.
    /// </summary>
    public static Rebex.Net.ISocketFactory GetProxySocketFactory(Rebex.Net.ISocketFactory socketFactory, Rebex.ILogWriter logWriter)
    {
        Rebex.Net.Proxy proxy = null;
        Rebex.Net.ISocketFactory factory = socketFactory;
        if ((factory != null))
        {
            proxy = factory as Rebex.Net.Proxy;
            if ((proxy == null))
            {
                return socketFactory;
            }
            proxy = proxy.sfv();
            proxy.LogWriter = logWriter;
        }
        else
        {
            proxy = new Rebex.Net.Proxy();
            proxy.LogWriter = logWriter;
        }
        return proxy;
    }
    /// <summary>
    /// Wrappers that also implement ISocketWrapperInternal report their own state. All other
    /// wrappers map the yhm flag to one of two fixed values.
    /// </summary>
    public static ConnectionState2 ResolveStatus(ISocketWrapper socket)
    {
        ISocketWrapperInternal internalSocket = socket as ISocketWrapperInternal;
        if ((internalSocket != null))
        {
            return internalSocket.GetSessionState();
        }
        else if (socket.yhm)
        {
            return ConnectionState2.wun;
        }
        else
        {
            return ConnectionState2.wuo;
        }
    }
    /// <summary>
    /// Two passes put every IPv4 address before every IPv6 one and keep the lookup order within
    /// each family; addresses of any other family are dropped. For example, [v6a, v4a, v6b, v4b]
    /// becomes [v4a, v4b, v6a, v6b].
    /// </summary>
    private static System.Collections.Generic.IList<System.Net.IPAddress> GetOrderedAddresses(System.Net.IPHostEntry hostEntry)
    {
        System.Collections.Generic.List<System.Net.IPAddress> addresses = new System.Collections.Generic.List<System.Net.IPAddress>();
        for (int i = 0; (i < hostEntry.AddressList.Length); i = (i + 1))
        {
            System.Net.IPAddress address = hostEntry.AddressList[i];
            if ((address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
            {
                addresses.Add(address);
            }
        }
        for (int j = 0; (j < hostEntry.AddressList.Length); j = (j + 1))
        {
            System.Net.IPAddress addressV6 = hostEntry.AddressList[j];
            if ((addressV6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6))
            {
                addresses.Add(addressV6);
            }
        }
        return addresses;
    }
    public static System.Collections.Generic.IList<System.Net.IPAddress> ResolveHostAddresses(string hostName, int port)
    {
        System.Collections.Generic.IList<System.Net.IPAddress> result = new System.Collections.Generic.List<System.Net.IPAddress>();
        // When orv yields an endpoint, its single address is returned and the lookup below is
        // skipped.
        System.Net.IPEndPoint endPoint = Defaults2.orv(hostName, port);
        if ((endPoint != null))
        {
            return new[] { endPoint.Address };
        }
        try
        {
            System.Net.IPHostEntry hostEntry = Defaults2.orr(hostName);
            result = GetOrderedAddresses(hostEntry);
            if (result.Count == 0)
            {
                // An empty list after filtering counts as a failure; this exception is caught just
                // below and wrapped like any other.
                throw new System.Net.Sockets.SocketException(11001);
            }
            else
            {
                return result;
            }
        }
        catch (Exception ex)
        {
            // Every lookup failure, including the empty-list case above, reaches callers as a
            // ProxySocketException with status NameResolutionFailure; the original exception is
            // kept as the inner exception.
            throw new ProxySocketException(("Unable to resolve host name: " + ex.Message), ProxySocketExceptionStatus.NameResolutionFailure, ex);
        }
    }
    /// <summary>
    /// Returns null for an IPEndPoint without an address and for any endpoint type other than
    /// IPEndPoint and DnsEndPoint.
    /// </summary>
    public static string GetEndPointHost(System.Net.EndPoint endPoint)
    {
        System.Net.IPEndPoint ipEndPoint = endPoint as System.Net.IPEndPoint;
        if ((ipEndPoint != null))
        {
            if ((ipEndPoint.Address == null))
            {
                return null;
            }
            else
            {
                return ipEndPoint.Address.ToString();
            }
        }
        System.Net.DnsEndPoint dnsEndPoint = endPoint as System.Net.DnsEndPoint;
        if ((dnsEndPoint != null))
        {
            return dnsEndPoint.Host;
        }
        else
        {
            return null;
        }
    }
    /// <summary>
    /// Walks the exception and then each InnerException in turn. It returns true at the first
    /// TimeoutException, at a ProtocolException whose status is tqh, or at a SocketException whose
    /// ori code is 10060. It returns false once the chain ends, and also for a null argument.
    /// </summary>
    public static bool IsTimeoutError(System.Exception exception)
    {
        System.Exception ex = exception;
        while ((ex != null))
        {
            if ((ex is System.TimeoutException))
            {
                return true;
            }
            if ((ex is ProtocolException))
            {
                if (((ex as ProtocolException).ErrorStatus == SocketOption.tqh))
                {
                    return true;
                }
            }
            if ((ex is System.Net.Sockets.SocketException))
            {
                if ((Defaults2.ori((ex as System.Net.Sockets.SocketException)) == 10060))
                {
                    return true;
                }
            }
            ex = ex.InnerException;
        }
        return false;
    }
}
