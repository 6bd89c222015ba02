/*
 * Opens an outbound TCP connection for a tunnel request after letting the server's handlers veto
 * it. The target is turned into an endpoint directly or, failing that, resolved asynchronously,
 * and the socket then connects asynchronously. The resulting channel, or null on any later
 * failure, is passed to the callback. A return of true means an attempt is underway and the
 * callback will follow; false means rejection or an immediate failure, with no callback.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Rebex;

class TunnelForwarder
{
	public static bool OpenTunnel(
		Server3 server,
		ServerUser user,
		SessionContext session,
		int channelId,
		string host,
		int port,
		Action<ChannelResult> callback)
	{
		var logCategory = typeof(TunnelingModule);
		var requestType = "Tunnel";

		// Handlers run only when the server is a Server2; other servers skip the veto.
		var serverContext = (object)server as Server2;

		if (serverContext != null)
		{
			var args = new TunnelEventArgs(user, session, host, port);

			var accepted = serverContext.OnExitRequested(session, args);

			// The request is rejected if a handler cleared Handled or if OnExitRequested returned
			// false.
			if (!args.Handled || !accepted)
			{
				server.LogSource(LogLevel.Debug, logCategory, channelId, requestType, "Rejected tunneling request to '{0}:{1}'.", new object[]
				{
					host,
					port
				});

				return false;
			}
		}

		try
		{
			IPEndPoint endpoint = Defaults2.orv(host, port);

			// Exceptions thrown by the callback are logged rather than propagated, so they cannot
			// escape the socket or resolver callbacks.
			void ProcessChannel(ChannelResult channel)
			{
				try
				{
					callback(channel);
				}
				catch (Exception ex)
				{
					server.LogSource(LogLevel.Info, logCategory, channelId, requestType, "Error while processing channel request: {0}", new object[] { ex });
				}
			}

			void OnTunnelStopped(object sender, ValueEventArgs<Exception> e)
			{
				if (e.Value != null)
				{
					server.LogSource(LogLevel.Debug, logCategory, channelId, requestType, "Stopped tunnel to '{0}:{1}': {2}", new object[]
					{
						host,
						port,
						e.Value
					});
					return;
				}

				server.LogSource(LogLevel.Debug, logCategory, channelId, requestType, "Stopped tunnel to '{0}:{1}'.", new object[]
				{
					host,
					port
				});
			}

			void OnSocketConnected(Socket socket, IAsyncResult result)
			{
				DirectTcpipChannel channel;

				try
				{
					socket.EndConnect(result);

					channel = new DirectTcpipChannel(socket, channelId, server.LogWriter);

					channel.Closed += OnTunnelStopped;
				}
				catch (Exception ex)
				{
					server.LogSource(LogLevel.Info, logCategory, channelId, requestType, "Unable to connect to '{0}:{1}': {2}", new object[]
					{
						host,
						port,
						ex
					});

					ProcessChannel(null);
					return;
				}

				// The callback receives the channel before the start of the tunnel is logged.
				ProcessChannel(channel);

				server.LogSource(LogLevel.Debug, logCategory, channelId, requestType, "Started tunnel to '{0}:{1}'.", new object[]
				{
					host,
					port
				});
			}

			bool TryConnect()
			{
				try
				{
					var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

					socket.BeginConnect(endpoint, result => OnSocketConnected(socket, result), null);

					return true;
				}
				catch (Exception ex)
				{
					server.LogSource(LogLevel.Info, logCategory, channelId, requestType, "Unable to connect to '{0}:{1}': {2}", new object[]
					{
						host,
						port,
						ex
					});

					return false;
				}
			}

			void OnResolved(IAsyncResult result)
			{
				try
				{
					IPHostEntry entry = Defaults2.ort(result);
					// OnResolved assigns the captured endpoint before calling TryConnect, which
					// reads it.
					endpoint = Defaults2.orw(entry, port);
				}
				catch (Exception ex)
				{
					server.LogSource(LogLevel.Info, logCategory, channelId, requestType, "Unable to resolve host name '{0}': {1}", new object[]
					{
						host,
						ex
					});

					ProcessChannel(null);
					return;
				}

				// A failure here must be reported through the callback, because OpenTunnel has
				// already returned true.
				if (!TryConnect())
					ProcessChannel(null);
			}

			// When orv yields no endpoint, the host is resolved asynchronously and true is
			// returned at once.
			if (endpoint == null)
			{
				Defaults2.ors(host, OnResolved);
				return true;
			}

			return TryConnect();
		}
		catch (Exception ex)
		{
			// Exceptions escaping the setup, such as from orv or ors, go to the server's error
			// handler and reject the request.
			server.RaiseError(session, logCategory, ex);
			return false;
		}
	}
}
