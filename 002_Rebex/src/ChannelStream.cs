/*
 * Adapts a subsystem handler to a System.IO.Stream. Bytes the caller writes go to the handler's
 * ProcessBuffer, and bytes the handler pushes through the ChannelSession SendData methods are
 * copied into the stream's pending read through one shared AsyncReadResult. The synchronous Read
 * is built from BeginRead and EndRead on that same object. Closing marks the channel closed so
 * later SendData calls throw, and only the Stream Close also asks the handler to close.
 */
using System;

internal class ChannelStream : System.IO.Stream, ChannelSession
{
	private readonly ChannelResult handler;
	private readonly string remoteEndPoint;
	private bool chClosed;
	/// <summary>
	/// The single read request object: BeginRead returns it, and EndRead rejects any other
	/// IAsyncResult.
	/// </summary>
	private AsyncReadResult requests;

	public ChannelStream(ChannelResult handler, string remoteEndPoint)
	{
		this.handler = handler;
		// A null end point becomes empty, so ChannelName never returns null.
		if (remoteEndPoint == null)
			remoteEndPoint = string.Empty;
		this.remoteEndPoint = remoteEndPoint;
		this.requests = new AsyncReadResult();
	}

	int ChannelSession.PendingBytes
	{
		get
		{
			return 0;
		}
	}

	bool ChannelSession.IsClosed
	{
		get { return this.chClosed; }
	}

	int ChannelSession.SendData(byte[] buffer, int index, int count)
	{
		if (this.chClosed)
			throw new InvalidOperationException("Unable to send data over a closed channel.");
		// Data from the handler is handed to the waiting read, and the count returned is whatever
		// CopyReceivedData reports.
		return this.requests.CopyReceivedData(buffer, index, count);
	}

	int ChannelSession.SendData(int dataType, byte[] buffer, int index, int count)
	{
		// Only data type -1 is accepted, and any other type throws before the closed check is
		// made.
		if (dataType != -1)
			throw new InvalidOperationException("Unable to send this data type.");
		if (this.chClosed)
			throw new InvalidOperationException("Unable to send data over a closed channel.");
		return this.requests.CopyReceivedData(buffer, index, count);
	}

	void ChannelSession.SendEof()
	{
	}

	void ChannelSession.Close(int? closureTimeout)
	{
		CloseChannel();
	}

	void ChannelSession.Dispose()
	{
		CloseChannel();
	}

	/// <summary>
	/// This is the stream user's close, so it tells the handler to close first; the ChannelSession
	/// Close and Dispose only mark this side closed.
	/// </summary>
	public override void Close()
	{
		handler.RequestClose();
		CloseChannel();
	}

	private void CloseChannel()
	{
		chClosed = true;
		base.Close();
	}


	// asynchronous read support

	public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
	{
		requests.BeginReceive(buffer, offset, count, callback, state);
		return requests;
	}

	public override int EndRead(IAsyncResult asyncResult)
	{
		if (asyncResult != requests)
			throw new InvalidOperationException("Invalid asynchronous request.");
		return requests.EndReceive();
	}


	public override int Read(byte[] buffer, int offset, int count)
	{
		// Starts a read on the shared request with no callback, then ends it at once and returns
		// its byte count.
		BeginRead(buffer, offset, count, null, null);
		return EndRead(requests);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		handler.ProcessBuffer(buffer, offset, count);
	}

	string ChannelSession.ChannelName
	{
		get { return this.remoteEndPoint; }
	}

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return true; }
	}

	public override void Flush()
	{
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
}
