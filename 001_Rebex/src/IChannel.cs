/// <summary>
/// The side of an SSH channel a <see cref="Subsystem"/> writes to.
/// </summary>
internal interface IChannel
{
	int DataTypeCode { get; }

	bool IsClosed { get; }

	string ChannelName { get; }

	// Returns how many bytes were sent; less than count when the remote window is full.
	int RequestData(byte[] buffer, int offset, int count);

	int RequestData(int dataType, byte[] buffer, int offset, int count);

	void UpdateWindow();

	void EndOfTransmission();

	void Close(int? exitCode);

	void Terminate();
}
