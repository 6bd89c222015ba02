using System;
using System.Net;

/// <summary>
/// The asynchronous (Begin/End) and accepting members of a socket, beside the blocking ones of
/// Endpoint. Accepting takes the control socket, as a data connection is accepted beside an
/// existing control connection.
/// </summary>
internal interface IAsyncSocket
{
	ISocketStream GetStream();

	IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);

	IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state);

	void EndConnect(IAsyncResult asyncResult);

	IAsyncResult BeginAcceptSocket(Endpoint socket, AsyncCallback callback, object state);

	EndPoint EndReceiveFrom(IAsyncResult asyncResult);

	IAsyncResult BeginAccept(AsyncCallback callback, object state);

	Endpoint EndAcceptSocket(IAsyncResult asyncResult);

	EndPoint ReceiveFromSocket(Endpoint socket);

	Endpoint AcceptSocket();
}
