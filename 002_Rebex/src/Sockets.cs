/*
 * Abstractions over a stream socket. ISocketWrapper is the public surface for connecting, polling,
 * reading, writing and closing. ISocketWrapperInternal extends it with a factory, a security
 * policy, Available and asynchronous Begin/End pairs, and its attributes hide it from editor
 * browsing and property grids. ISocketProvider, ISocketLogger and ISocketHolder expose, log and
 * check wrapped sockets, and SocketOption names settable options.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;

public enum ConnectionState2 : int
{
    Disconnected = 0,
    Connected = 1,
}

public enum ReadMode2 : int
{
    SelectRead = 0,
}

public interface ISocketWrapper
{
    int Timeout
    {
        get;
        set;
    }
    EndPoint LocalEndPoint
    {
        get;
    }
    EndPoint RemoteEndPoint
    {
        get;
    }
    /// <summary>
    /// The wait is given in microseconds, and ReadMode2 offers only SelectRead.
    /// </summary>
    bool WaitForRead(int microSeconds, ReadMode2 mode);
    void Connect(EndPoint remoteEndPoint);
    void Connect(string serverName, int serverPort);
    int Write(byte[] buffer, int offset, int count, SocketFlags socketFlags);
    int Read(byte[] buffer, int offset, int count, SocketFlags socketFlags);
    void Close();
}

[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
internal interface ISocketWrapperInternal : ISocketWrapper
{
    ISocketFactory Factory
    {
        get;
    }
    SocketSecurityPolicy SecurityPolicy
    {
        get;
    }
    int Available
    {
        get;
    }
    ConnectionState2 GetSessionState();
    /// <summary>
    /// Begin/End pairs follow the .NET asynchronous programming model: the IAsyncResult from a
    /// Begin call is passed to the matching End call, which yields the result.
    /// </summary>
    IAsyncResult BeginConnect(EndPoint remoteEndPoint, AsyncCallback callback, object state);
    IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state);
    void EndConnect(IAsyncResult asyncResult);
    /// <summary>
    /// AcceptFrom takes the control socket and returns an EndPoint, unlike Accept, which returns a
    /// new ISocketWrapper.
    /// </summary>
    EndPoint AcceptFrom(ISocketWrapper controlSocket);
    ISocketWrapper Accept();
    IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state);
    int EndSend(IAsyncResult asyncResult);
    IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state);
    int EndReceive(IAsyncResult asyncResult);
    IAsyncResult BeginAcceptInto(ISocketWrapper controlSocket, AsyncCallback callback, object state);
    EndPoint EndReceiveFrom(IAsyncResult asyncResult);
    IAsyncResult BeginDisconnect(AsyncCallback callback, object state);
    ISocketWrapper EndAccept(IAsyncResult asyncResult);
}

internal interface ISocketProvider
{
    Optional<ISocketWrapper> StreamHandle2
    {
        get;
    }
    Optional<Socket> SocketHandle2
    {
        get;
    }
}

internal interface ISocketLogger
{
    void OnSocketCreated(Socket socket);
    void Log(LogLevel level, string message, Exception error);
}

internal interface ISocketHolder
{
    bool IsAlive();
    ISocketWrapper Socket
    {
        get;
    }
}

public enum SocketOption : int
{
    None = 0,
    ReceiveTimeout = 1,
    SendTimeout = 2,
    ReceiveBufferSize = 3,
    SendBufferSize = 4,
    KeepAlive = 5,
    NoDelay = 6,
    Linger = 7,
    ReuseAddress = 8,
    DualMode = 9,
    Broadcast = 10,
}
