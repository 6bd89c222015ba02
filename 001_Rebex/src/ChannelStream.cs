/*
 * Adapts a Subsystem to a Stream. Bytes written to the stream go to the subsystem through
 * ForwardData. Data the channel side pushes through IChannel.RequestData goes to one shared
 * AsyncReadResult that every stream read uses. Once the stream is closed, RequestData rejects
 * further data. The stream cannot seek or report its length.
 */
using System;
using System.IO;

internal class ChannelStream : Stream, IChannel
{
	private readonly Subsystem command;
	private readonly string channelName;
	private bool closed;
	private AsyncReadResult readContext;

	public ChannelStream(Subsystem command, string channelName)
	{
		this.command = command;
		// A null name becomes empty, so IChannel.ChannelName never returns null.
		channelName ??= string.Empty;
		this.channelName = channelName;
		this.readContext = new AsyncReadResult();
	}

	int IChannel.DataTypeCode => 0;

	bool IChannel.IsClosed => closed;

	int IChannel.RequestData(Byte[] buffer, int offset, int count)
	{
		if (this.closed)
			throw new InvalidOperationException("Unable to send data over a closed channel.");

		return this.readContext.ProcessReceive(buffer, offset, count);
	}

	int IChannel.RequestData(int dataType, byte[] buffer, int offset, int count)
	{
		// Only type code -1 is accepted, and any other code throws before the closed check.
		if (dataType != -1)
			throw new InvalidOperationException("Unable to send this data type.");
		
		if (this.closed)
			throw new InvalidOperationException("Unable to send data over a closed channel.");

		return this.readContext.ProcessReceive(buffer, offset, count);
	}

	void IChannel.EndOfTransmission() {}

	void IChannel.UpdateWindow() {}

	/// <summary>
	/// Closing from the channel side only marks the stream closed and, unlike the public Close,
	/// does not call command.Close.
	/// </summary>
	void IChannel.Close(int? exitCode) => this.ProcessClosed();

	void IChannel.Terminate() => this.ProcessClosed();

	public override void Close()
	{
		// The public Close closes the subsystem first, then marks this stream closed.
		this.command.Close();
		this.ProcessClosed();
	}

	private void ProcessClosed()
	{
		this.closed = true;
		base.Close();
	}

	public override IAsyncResult BeginRead(Byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
	{
		this.readContext.BeginReceive(buffer, offset, count, callback, state);
		return this.readContext;
	}

	public override int EndRead(IAsyncResult asyncResult)
	{
		// Only the shared readContext is accepted, since BeginRead always returns that object.
		if (asyncResult != readContext)
			throw new InvalidOperationException("Invalid asynchronous request.");

		return this.readContext.EndReceive();
	}

	public override int Read(Byte[] buffer, int offset, int count)
	{
		// Read passes no callback and takes its byte count from EndRead on the same readContext.
		BeginRead(buffer, offset, count, null, null);
		return EndRead(this.readContext);
	}

	public override void Write(Byte[] buffer, int offset, int count)
		=> this.command.ForwardData(buffer, offset, count);

	string IChannel.ChannelName => channelName;

	public override bool CanRead => true;

	public override bool CanSeek => false;

	public override bool CanWrite => true;

	public override void Flush() { }

	public override long Length => throw new NotSupportedException();

	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}

	public override long Seek(Int64 offset, SeekOrigin origin) => throw new NotSupportedException();

	public override void SetLength(Int64 value) => throw new NotSupportedException();
}
