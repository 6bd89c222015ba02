using System;
using System.Net.Sockets;
using Rebex;

/// <summary>
/// Serves the connections a <see cref="Listener"/> accepts.
/// </summary>
internal interface ISocketService
{
	void Run(Socket socket);

	void Log(LogLevel level, string message, Exception ex);
}
