/*
 * Tracks one pending read at a time. BeginReceive records a target buffer, callback and state.
 * ProcessReceive copies incoming bytes into that buffer once, signals the wait handle and invokes
 * the callback. EndReceive blocks on the handle and returns the byte count. _lock guards the state
 * shared by the first two calls, and _doneAccessing records whether the last read was ended, which
 * BeginReceive requires.
 */
using System;
using System.Threading;

internal class AsyncReadResult : IAsyncResult
{
	private readonly object _lock;

	private readonly ManualResetEvent _waitHandle;

	private byte[] _buffer;

	private int _offset;

	private int _count;

	private int _totalBytesWritten;

	private object _asyncState;

	private AsyncCallback _asyncCallback;

	private bool _doneAccessing;

	private bool _finished;

	public void BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
	{
		lock (_lock)
		{
			if (!_doneAccessing)
			{
				throw new InvalidOperationException("Another read operation is pending.");
			}
			_waitHandle.Reset();
			_doneAccessing = false;
			_buffer = buffer;
			_offset = offset;
			_count = count;
			_totalBytesWritten = 0;
			_asyncCallback = callback;
			_asyncState = state;
			// Marks the read as waiting for data; ProcessReceive copies only while this is set.
			_finished = true;
		}
	}

	public int ProcessReceive(byte[] buffer, int offset, int size)
	{
		int num2;
		AsyncCallback callback;
		lock (_lock)
		{
			if (!_finished)
			{
				return 0;
			}
			// Takes at most the requested count and returns how many bytes it took; e.g. count 10
			// and size 25 copies 10 and leaves 15 to the caller.
			num2 = Math.Min(_count, size);
			Array.Copy(buffer, offset, _buffer, _offset, num2);
			_offset += num2;
			_count -= num2;
			_totalBytesWritten += num2;
			_finished = false;
			_waitHandle.Set();
			callback = _asyncCallback;
		}
		// Invoked after leaving the lock, so the callback runs without _lock held.
		if (callback != null)
		{
			callback(this);
		}
		return num2;
	}

	public int EndReceive()
	{
		if (_doneAccessing)
		{
			throw new InvalidOperationException("EndReceive already called.");
		}
		_waitHandle.WaitOne();
		_doneAccessing = true;
		return _totalBytesWritten;
	}

	object IAsyncResult.AsyncState
	{
		get
		{
			return _asyncState;
		}
	}

	WaitHandle IAsyncResult.AsyncWaitHandle
	{
		get
		{
			return _waitHandle;
		}
	}

	bool IAsyncResult.CompletedSynchronously
	{
		get
		{
			return false;
		}
	}

	bool IAsyncResult.IsCompleted
	{
		get
		{
			return _doneAccessing;
		}
	}
}
