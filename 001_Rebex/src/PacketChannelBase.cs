/*
 * Reassembles length-prefixed packets from incoming bytes and writes outgoing data through queued,
 * polling sends. ForwardData parses each 4-byte header, copies the payload into a shared receive
 * buffer and queues the length of each complete packet. It also starts a thread-pool worker that
 * passes the buffer to TryProcess one packet at a time. The receive lock guards the buffer and the
 * length queue; the send lock serializes transport writes, the pending-send queue and closing.
 * SendAsync writes directly when idle, otherwise a single send loop drains pending segments in
 * order.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading;

#endregion

internal abstract class PacketChannelBase : Subsystem
{
	#region Fields

	/// <summary>
	/// Holds a partial packet header across ForwardData calls; _bufferLength counts the header
	/// bytes gathered so far.
	/// </summary>
	private readonly byte[] _buffer = new byte[4];
	private int _bufferLength;
	private int _dataLength;
	/// <summary>
	/// Payload bytes of the current packet still expected; zero or less means the next incoming
	/// bytes belong to a header.
	/// </summary>
	private int _dataRemaining;
	private readonly BigEndianWriter _receiveData;
	/// <summary>
	/// Bytes stored in _receiveData and not yet compacted away, including packets queued but not
	/// yet processed.
	/// </summary>
	private int _receiveDataLength;
	private readonly object _receiveLock;
	private readonly object _sendLock;
	/// <summary>
	/// Lengths of complete packets waiting for InternalReceiver, in arrival order.
	/// </summary>
	private readonly Queue<int> _sendQueue;
	private volatile bool _senderClosed;
	private volatile bool _senderRunning;
	private volatile bool _sentEof;
	private readonly string _subsystemName;
	private IChannel _transport;
	/// <summary>
	/// True while a send loop owns the transport, so SendAsync queues into _sendPending instead of
	/// writing, which keeps segments in order.
	/// </summary>
	private bool _busy;
	private readonly Queue<Tuple<ArraySegment<byte>, Action<Exception>>> _sendPending;

	#endregion

	#region Processing

	protected abstract bool TryProcess(BigEndianWriter buffer);

	protected virtual void OnFinishing(IChannel channel)
	{
	}

	protected virtual void OnClosed()
	{
	}

	protected virtual void OnError(Exception error)
	{
	}

	#endregion

	public PacketChannelBase(string subsystemName)
	{
		_subsystemName = subsystemName;

		_receiveLock = new object();
		_sendLock = new object();

		_receiveData = new BigEndianWriter(new byte[131072]);
		_receiveData.Length = 0;

		_sendQueue = new Queue<int>();
		_sendPending = new Queue<Tuple<ArraySegment<byte>, Action<Exception>>>();
	}

	#region Properties

	public bool IsClosed
	{
		get { return _senderClosed; }
	}

	public bool IsCompleted
	{
		get { return _sentEof; }
	}

	string Subsystem.ChannelType
	{
		get { return _subsystemName; }
	}

	int Subsystem.MaxPacketSize
	{
		// Shrinks as received bytes wait to be processed, e.g. 1000 buffered bytes leave 130072.
		get { return 131072 - _receiveDataLength; }
	}

	#endregion

	void Subsystem.ReceiveData(string terminalType, int width, int height)
	{
	}

	void Subsystem.Initialize(IChannel transport, string command)
	{
		_transport = transport;
	}

	/// <summary>
	/// OnFinishing runs before _sentEof is set, so IsCompleted turns true only after the subclass
	/// has finished.
	/// </summary>
	void Subsystem.Start2()
	{
		OnFinishing(_transport);
		_sentEof = true;
	}

	#region Receiver

	/// <summary>
	/// Runs on the thread pool, one worker at a time through _senderRunning, which is cleared under
	/// the receive lock only when the queue is empty, so ForwardData can start a new worker without
	/// overlap.
	/// </summary>
	private void InternalReceiver(object state)
	{
		byte[] data = null;

		try
		{
			while (true)
			{
				int length;
				lock (_receiveLock)
				{
					if (_sendQueue.Count == 0)
					{
						_senderRunning = false;
						break;
					}
					length = _sendQueue.Dequeue();
				}

				// Exposes exactly one more packet: Length ends after the next queued packet,
				// starting where the previous one stopped.
				_receiveData.Length = _receiveData.BytesCapturedSoFar + length;
				bool success = TryProcess(_receiveData);
				int read = _receiveData.BytesCapturedSoFar = _receiveData.Length;

				if (!success)
				{
					CompleteClose();
					return;
				}

				lock (_receiveLock)
				{
					data = _receiveData.GetBuffer();

					// Compaction is deferred while more packets are queued and less than 64 KiB
					// has been consumed, e.g. after 100- and 200-byte packets read is 300 and the
					// loop goes on.
					if (_sendQueue.Count > 0 && read < 65536)
						continue;

					// Bytes past read belong to packets still arriving or not yet dequeued; they
					// move to the buffer start so offsets restart at zero, e.g. 50 bytes of a
					// partial packet after read 300.
					int left = _receiveDataLength - read;
					if (left > 0)
					{
						Array.Copy(data, read, data, 0, left);
						_receiveDataLength = left;
					}
					else _receiveDataLength = 0;

					_receiveData.BytesCapturedSoFar = 0;
					_receiveData.Length = 0;

					lock (_sendLock)
					{
						// The window is updated only after compaction has freed buffer space.
						_transport.UpdateWindow();
					}
				}
			}
		}
		catch (Exception x)
		{
			OnError(x);
			lock (_receiveLock)
			{
				_senderRunning = false;
			}
			CompleteClose();
		}
	}

	void Subsystem.ForwardData(byte[] data, int offset, int count)
	{
		ArgumentValidator.ValidateBuffer(data, offset, count);

		try
		{
			while (count > 0)
			{
				int length;
				if (_dataRemaining <= 0)
				{
					// Header bytes may arrive split across calls, e.g. two bytes now and two in
					// the next call.
					length = Math.Min(count, 4 - _bufferLength);
					Array.Copy(data, offset, _buffer, _bufferLength, length);

					_bufferLength += length;
					offset += length;
					count -= length;
					if (_bufferLength != 4) continue;

					if (_buffer[0] != 0) throw new TerminalException("Invalid packet.");

					// Length is the three low header bytes, big-endian: header 00 00 01 00 gives
					// 256.
					_dataLength = ((int) _buffer[1] << 16) + ((int) _buffer[2] << 8) + _buffer[3];
					_dataRemaining = _dataLength;
					if (_dataLength < 1) throw new TerminalException("Undersized packet.");
					if (_dataLength > 131072) throw new TerminalException("Oversized packet.");
					_bufferLength = 0;
					continue;
				}

				length = Math.Min(_dataRemaining, count);

				lock (_receiveLock)
				{
					if (_receiveData.Length - _receiveDataLength < length)
						_receiveData.EnsureCapacity(_receiveDataLength + length + 16384);

					Array.Copy(data, offset, _receiveData.GetBuffer(), _receiveDataLength, length);
					_receiveDataLength += length;
					offset += length;
					count -= length;
					_dataRemaining -= length;

					// A packet is queued only once fully received, so TryProcess never sees a
					// partial payload.
					if (_dataRemaining == 0)
					{
						if (_senderClosed) throw new TerminalException("Channel closed.");

						_sendQueue.Enqueue(_dataLength);
						if (!_senderRunning)
						{
							_senderRunning = true;

							WaitCallback callback = InternalReceiver;
							ThreadPoolQueue.QueueWork(callback);
						}
					}
				}
			}
		}
		catch (Exception error)
		{
			// Any parse or buffer failure reports the error and closes the channel, which also
			// calls OnClosed.
			OnError(error);
			CloseAndNotify();
		}
	}

	#endregion

	#region Sender

	private void CompleteClose()
	{
		lock (_sendLock)
		{
			if (_senderClosed) return;
			_senderClosed = true;
			try
			{
				// The subsystem reports exit status 0 as it closes, as clients that run it as a
				// command (scp in its SFTP mode) take a missing status for a failure.
				_transport.Close(0);
			}
			catch (Exception x)
			{
				OnError(x);
			}
		}
	}

	private void CloseAndNotify()
	{
		CompleteClose();
		OnClosed();
	}

	void Subsystem.ShutdownSend()
	{
		CloseAndNotify();
	}

	void Subsystem.Close()
	{
		CloseAndNotify();
	}

	/// <summary>
	/// Under the send lock, writes as much as the transport accepts; if everything is taken, the
	/// callback runs synchronously with null, otherwise the rest goes to a thread-pool send loop.
	/// </summary>
	protected void SendAsync(ArraySegment<byte> data, Action<Exception> callback)
	{
		SendState state = new SendState();
		state.owner = this;
		state.callback = callback;
		state.segment = data;
		state.data = state.segment.Array;
		state.offset = state.segment.Offset;
		state.remaining = state.segment.Count;
		state.done = false;

		lock (_sendLock)
		{
			if (_senderClosed) return;
			if (_busy)
			{
				_sendPending.Enqueue(new Tuple<ArraySegment<byte>, Action<Exception>>(state.segment, state.callback));
				return;
			}

			state.written = _transport.RequestData(state.data, state.offset, state.remaining);
			state.offset = state.offset + state.written;
			state.remaining = state.remaining - state.written;

			if (state.remaining == 0) state.done = true;
			else _busy = true;
		}

		if (state.done)
		{
			state.callback(null);
			return;
		}

		ThreadPoolQueue.QueueWork(state.RunSendLoop);
	}

	private sealed class SendState
	{
		public PacketChannelBase owner;
		public bool done;
		public int written;
		public byte[] data;
		public int offset;
		public int remaining;
		public Action<Exception> callback;
		public ArraySegment<byte> segment;

		/// <summary>
		/// Polls the transport every millisecond until the segment is fully written, then runs its
		/// callback and takes the next pending segment; callbacks run outside the lock, and the
		/// 180000 ms timeout restarts for each segment.
		/// </summary>
		internal void RunSendLoop(object state)
		{
			Tuple<ArraySegment<byte>, Action<Exception>> next = null;
			Tuple<ArraySegment<byte>, Action<Exception>>[] pending = null;
			bool closed = false;

			try
			{
				int start = Environment.TickCount;
				while (true)
				{
					lock (owner._sendLock)
					{
						if (owner._senderClosed)
						{
							closed = true;
							pending = owner._sendPending.ToArray();
							owner._sendPending.Clear();
							owner._busy = false;
						}
						else
						{
							written = owner._transport.RequestData(data, offset, remaining);
							offset += written;
							remaining -= written;

							if (remaining == 0)
							{
								done = true;
								if (owner._sendPending.Count > 0) next = owner._sendPending.Dequeue();
								else owner._busy = false;
							}
						}
					}

					if (closed)
					{
						Exception closedError = new TerminalException("Channel closed.");
						callback(closedError);
						foreach (Tuple<ArraySegment<byte>, Action<Exception>> p in pending) p.Item2(closedError);
						break;
					}

					if (done)
					{
						callback(null);
						if (next == null) break;

						done = false;
						segment = next.Item1;
						callback = next.Item2;
						data = segment.Array;
						offset = segment.Offset;
						remaining = segment.Count;
						next = null;
						start = Environment.TickCount;
						continue;
					}

					// Subtracting int TickCount values gives the right elapsed time even across
					// its wraparound.
					if (Environment.TickCount - start > 180000)
					{
						Exception timeoutError = new TerminalException("Timed out while sending data.");
						lock (owner._sendLock)
						{
							pending = owner._sendPending.ToArray();
							owner._sendPending.Clear();
							owner._busy = false;
						}
						callback(timeoutError);
						foreach (Tuple<ArraySegment<byte>, Action<Exception>> p in pending) p.Item2(timeoutError);
						break;
					}

					Thread.Sleep(1);
				}
			}
			catch (Exception error)
			{
				callback(error);
			}
		}
	}

	#endregion
}
