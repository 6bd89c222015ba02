/*
 * Tracks one pending read at a time. BeginReceive records the caller's buffer window and callback.
 * A producer then calls CopyReceivedData to fill that window and set the event, and EndReceive
 * blocks on the event and returns the byte count. Fields shared with the producer are changed
 * under _syncRoot, and the callback runs only after the lock is released.
 */
using System;
using System.Threading;

internal class AsyncReadResult : IAsyncResult
{
    private readonly object _syncRoot = new object();

    private readonly ManualResetEvent _doneEvent = new ManualResetEvent(false);

    private byte[] _buffer;

    private int _offset;

    private int _count;

    private int _bytesRead;

    private object _asyncState;

    private AsyncCallback _callback;

    /// <summary>
    /// Starts true so the first BeginReceive is accepted; BeginReceive clears it and EndReceive
    /// sets it again.
    /// </summary>
    private bool _ended = true;

    private bool _waitingForData;

    public void BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        lock (_syncRoot)
        {
            if (!_ended)
                throw new InvalidOperationException("Another read operation is pending.");

            _doneEvent.Reset();
            _ended = false;
            _buffer = buffer;
            _offset = offset;
            _count = count;
            _bytesRead = 0;
            _callback = callback;
            _asyncState = state;
            _waitingForData = true;
        }
    }

    public int CopyReceivedData(byte[] source, int sourceOffset, int count)
    {
        int length;
        AsyncCallback callback;
        lock (_syncRoot)
        {
            if (!_waitingForData)
                return 0;

            // Copies no more than was asked for: with 10 bytes requested and 16 offered, 10 are
            // copied and 10 is returned.
            length = Math.Min(_count, count);
            Array.Copy(source, sourceOffset, _buffer, _offset, length);
            _offset += length;
            _count -= length;
            _bytesRead += length;
            // One delivery completes the read, and any further call returns 0 until the next
            // BeginReceive.
            _waitingForData = false;
            callback = _callback;
            _doneEvent.Set();
        }

        if (callback != null)
            callback(this);

        return length;
    }

    public int EndReceive()
    {
        if (_ended)
            throw new InvalidOperationException("EndReceive already called.");

        _doneEvent.WaitOne();
        _ended = true;
        return _bytesRead;
    }

    object IAsyncResult.AsyncState => _asyncState;

    WaitHandle IAsyncResult.AsyncWaitHandle => _doneEvent;

    bool IAsyncResult.CompletedSynchronously => false;

    bool IAsyncResult.IsCompleted => _ended;
}
