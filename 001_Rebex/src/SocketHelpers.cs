/*
 * Helpers for proxy-aware socket code: they pick the socket factory, resolve a host to an ordered
 * address list, read a host string from an endpoint and detect timeouts. The methods share no
 * state and need no call order; address resolution uses OrderAddresses internally.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

internal static class SocketHelpers {
	/// <summary>
	/// A null factory yields a new Proxy; a non-Proxy factory is returned unchanged.
	/// </summary>
	public static ISocketFactory CreateProxySocketFactory(ISocketFactory factory, ILogWriter logWriter) {
		Proxy proxy;
		if (factory == null) {
			proxy = new Proxy();
			proxy.LogWriter = logWriter;
			return proxy;
		}
		proxy = factory as Proxy;
		if (proxy == null) {
			return factory;
		}
		// The clone gets the log writer, so the caller's Proxy instance is left unchanged.
		proxy = proxy.Clone();
		proxy.LogWriter = logWriter;
		return proxy;
	}

	/// <summary>
	/// Only non-async endpoints fall back to the Connected flag: Readable if connected, otherwise
	/// Idle.
	/// </summary>
	public static ISocketStream GetOperationResult(Endpoint endpoint) {
		IAsyncSocket socket = endpoint as IAsyncSocket;
		if (socket != null) {
			return socket.GetStream();
		}
		if (endpoint.Connected) {
			return ISocketStream.Readable;
		}
		return ISocketStream.Idle;
	}

	private static object CreateInstance(global::System.Type type, params object[] args) => System.Activator.CreateInstance(type, args);

	/// <summary>
	/// IPv4 addresses come first, then IPv6, each in original order; other families are dropped.
	/// Example: [v6a, v4b, v6c] becomes [v4b, v6a, v6c].
	/// </summary>
	private static IList<IPAddress> OrderAddresses(IPHostEntry hostEntry) {
		List<IPAddress> a = new List<IPAddress>();
		for (int i = 0; i < hostEntry.AddressList.Length; i++) {
			IPAddress iPAddress = hostEntry.AddressList[i];
			if (iPAddress.AddressFamily == AddressFamily.InterNetwork) {
				a.Add(iPAddress);
			}
		}
		for (int j = 0; j < hostEntry.AddressList.Length; j++) {
			IPAddress iPAddress2 = hostEntry.AddressList[j];
			if (iPAddress2.AddressFamily == AddressFamily.InterNetworkV6) {
				a.Add(iPAddress2);
			}
		}
		return a;
	}

	public static IList<IPAddress> ResolveHostAddresses(string host, int port) {
		// A host that parses as a literal IP endpoint skips the host lookup.
		if (EndPointResolver.ParseEndPoint(host, port) is IPEndPoint iPEndPoint) {
			return new IPAddress[1] { iPEndPoint.Address };
		}
		try {
			IList<IPAddress> list = OrderAddresses(EndPointResolver.GetHostEntry(host));
			if (list.Count == 0) {
				// An empty result counts as a failure and is wrapped below like any lookup error.
				throw new SocketException(11001);
			}
			return list;
		}
		catch (Exception ex) {
			throw new ProxySocketException("Unable to resolve host name: " + ex.Message, ProxySocketExceptionStatus.NameResolutionFailure, ex);
		}
	}

	public static string GetEndPointHost(EndPoint endPoint) {
		if (endPoint is IPEndPoint iPEndPoint) {
			if (iPEndPoint.Address == null) {
				return null;
			}
			return iPEndPoint.Address.ToString();
		}
		if (endPoint is DnsEndPoint dnsEndPoint) {
			return dnsEndPoint.Host;
		}
		return null;
	}

	/// <summary>
	/// Walks the inner-exception chain and returns true at the first timeout match.
	/// </summary>
	public static bool IsTimeoutException(Exception exception) {
		Exception ex = exception;
		while (ex != null) {
			switch (ex) {
			case TimeoutException _:
				return true;
			case ErrorDetail errorDetail:
				if (errorDetail.Kind == ErrorKind.Timeout) {
					return true;
				}
				break;
			}
			if (ex is SocketException ex2 && EndPointResolver.GetErrorCode(ex2) == 10060) {
				return true;
			}
			ex = ex.InnerException;
		}
		return false;
	}
}
