using System;

/// <summary>
/// The handler behind an SSH channel (sftp, scp, shell, tunnel): it gets what the client sends and
/// answers through the <see cref="IChannel"/> it is initialized with.
/// </summary>
internal interface Subsystem
{
	// Name of the channel type or subsystem.
	string ChannelType { get; }

	// Local window the handler wants to keep open.
	int MaxPacketSize { get; }

	// Terminal type and size from pty-req and window-change.
	void ReceiveData(string terminalType, int width, int height);

	void Initialize(IChannel channel, string command);

	void Start2();

	void ForwardData(byte[] data, int offset, int count);

	// The client sent EOF.
	void ShutdownSend();

	void Close();
}
