/*
 * Reads TLS records from a receive channel in two stages: first the fixed 5-byte header, then the
 * body whose length that header gives. CreateReceiveHandler returns an async step that keeps a
 * ReceiveContext as its state. This lets buffer space left over from one read be reused by the
 * next read for the same request. GetBuffer chooses between that leftover buffer and a fresh
 * pooled one. CanReadMore tells the flow whether another read should be scheduled.
 */
using System;
using System.Threading.Tasks;

internal static class TlsPacketHelpers
{
	public static Func<PendingMessageBuffer, ReceiveContext, IFlowContext, Task<OutputBatch<ReceiveContext, TlsResult<DataBuffer<byte>>>>> CreateReceiveHandler(IAsyncWriter receiveChannel)
	{
		bool flag = receiveChannel == null;
		if (flag)
		{
			throw new ArgumentNullException("receiveChannel");
		}
		return async delegate(PendingMessageBuffer dataRequest, ReceiveContext context, IFlowContext flowContext)
		{
			// Reads are capped at 16640 bytes. A header read is recognised when no length was
			// requested and the clamped length is exactly 5.
			int remaining = Math.Min(16640, dataRequest.ClampLength(5));
			bool firstReceiveOperation = dataRequest.RequestedLength.GetValueOrDefault() == 0 && remaining == 5;
			DataBuffer<byte> buffer = TlsPacketHelpers.GetBuffer(dataRequest, context, remaining);
			int totalReceived = 0;
			DataBuffer<byte> window = buffer.myd(0, remaining);
			while (remaining > 0)
			{
				int received = await ChannelExtensions.ReadWithTimeoutCancelable(receiveChannel, (ArraySegment<byte>)window, dataRequest.Timeout, dataRequest.CancellationToken).ConfigureAwait(false);
				totalReceived += received;
				remaining -= received;
				// A zero-byte read means the channel has closed. If nothing was received yet, this
				// becomes a closed-receive alert with a default context; otherwise the bytes read
				// so far are returned.
				if (received == 0)
				{
					if (totalReceived != 0)
					{
						break;
					}
					TlsAlert alert = new TlsAlert(ListFactory.tvq<TlsAlert2>(), new TlsReceiveClosedException(), true);
					return OutputFactory.CreateSingleOutput<TlsResult<DataBuffer<byte>>, ReceiveContext>(default(ReceiveContext), ResultMonadExtensions.AsResult<DataBuffer<byte>>(alert));
				}
				window = window.myc(received);
				if (remaining == 0 && firstReceiveOperation)
				{
					firstReceiveOperation = false;
					// Header bytes 3 and 4 hold the body length big-endian. For example, 0x01 and
					// 0x00 give 256, which becomes the number of bytes still to read.
					ushort length = (ushort)(buffer[3] << 8 | buffer[4]);
					// An invalid length ends the loop, so only the header bytes are returned.
					if (!RecordHeader.IsValidPayloadLength(length))
					{
						break;
					}
					remaining = length;
					DataBuffer<byte> body = TlsPacketHelpers.GetBuffer(dataRequest, new ReceiveContext(dataRequest, buffer.myc(totalReceived)), length);
					buffer = buffer.myb(body);
					window = body.myd(0, remaining);
				}
			}
			// Resetting RequestedLength makes the next call treat its read as a new header read.
			dataRequest.RequestedLength = 0;
			TlsResult<DataBuffer<byte>> data = ResultMonadExtensions.WrapResult<DataBuffer<byte>>(buffer.myd(0, totalReceived));
			// The rest of the buffer is kept in the new context so that GetBuffer can reuse it on
			// the next read for this request.
			buffer = buffer.myc(totalReceived);
			return OutputFactory.CreateSingleOutput<TlsResult<DataBuffer<byte>>, ReceiveContext>(new ReceiveContext(dataRequest, buffer), data);
		};
	}

	public static bool CanReadMore(TlsResult<PendingMessageBuffer> result, IFlowContext context)
	{
		// Errors and explicit length requests always allow another read; otherwise reading
		// continues only while the request is not awaiting data.
		if (result.IsError)
		{
			return true;
		}
		if (result.Value.RequestedLength > 0)
		{
			return true;
		}
		return !result.Value.IsAwaitingData;
	}

	internal struct ReceiveContext
	{
		public long SequenceNumber
		{
			readonly get
			{
				return this.sequenceNumber;
			}
			private set
			{
				this.sequenceNumber = value;
			}
		}

		public DataBuffer<byte> Payload
		{
			readonly get
			{
				return this.payload;
			}
			private set
			{
				this.payload = value;
			}
		}

		public bool IsFinal
		{
			readonly get
			{
				return this.isFinal;
			}
			private set
			{
				this.isFinal = value;
			}
		}

		/// <summary>
		/// Only this constructor sets IsFinal. A default ReceiveContext, such as the one returned
		/// with the closed alert, therefore never passes GetBuffer's reuse test.
		/// </summary>
		public ReceiveContext(PendingMessageBuffer dataRequest, DataBuffer<byte> payload)
		{
			this = default(ReceiveContext);
			bool flag = dataRequest == null;
			if (flag)
			{
				throw new ArgumentNullException("dataRequest");
			}
			this.SequenceNumber = dataRequest.Id;
			this.Payload = payload;
			this.IsFinal = true;
		}

		public bool MatchesRequest(PendingMessageBuffer dataRequest)
		{
			return this.SequenceNumber == dataRequest.Id;
		}

		private long sequenceNumber;

		private DataBuffer<byte> payload;

		private bool isFinal;
	}

	private static DataBuffer<byte> GetBuffer(PendingMessageBuffer dataRequest, ReceiveContext context, int size)
	{
		DataBuffer<byte> buffer = default(DataBuffer<byte>);
		// The stored payload is reused only when it is final, belongs to this request's Id, and
		// its vfw is at least the requested size.
		bool flag = context.IsFinal && context.MatchesRequest(dataRequest);
		bool flag2 = flag;
		if (flag2)
		{
			buffer = context.Payload;
			bool flag3 = buffer.vfw >= size;
			if (flag3)
			{
				return context.Payload;
			}
		}
		// Otherwise a new buffer of 16640 bytes is taken from the pool, whatever size was asked
		// for.
		return ArrayPool<byte>.yqw.jva(16640);
	}
}
