using System;
using System.Threading.Tasks;

/// <summary>
/// The handshake entry of a TLS channel's data flow: it starts the handshake with the client's
/// settings, reports the connection state, and Completion finishes when the handshake has.
/// </summary>
internal interface DataFlowEntry : IAsyncDisposable
{
	Task StartHandshakeAsync(ClientHandshakeSettings handshakeSettings);

	Task<ConnectionInfo> GetStateAsync();

	Task Completion { get; }

	Task SendMessage(ClientHandshakeSettings handshakeSettings) => StartHandshakeAsync(handshakeSettings);

	Task<ConnectionInfo> GetConnectionInfoAsync() => GetStateAsync();
}
