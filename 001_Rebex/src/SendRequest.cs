/*
 * Represents a send request for one record payload, optionally tied to a channel state that
 * supplies its receive slot and write counter. Initialize fills the fields, either from the public
 * constructor or when a pooled instance obtained through an owner is reused. OnReset drains the
 * channel state, may dispose a handshake context and clear the buffer, and hands the instance back
 * to its owner.
 */
using sys = global::System;

internal class SendRequest : DataRequest, IProtocolPeer, IVisitable
{
	private Optional<ChannelStateBase> channelState;
	private ExecutionOptions<SendRequest> owner;

	private volatile bool cancelled;

	private Optional<CipherParameters2> chunks;

	private IWriteRecordCounter destination;

	private Segment<byte> buffer;

	private RecordPayload request;

	public SendRequest(RecordPayload record, int id, long offset, Optional<ChannelStateBase> state, ResultSource<int> result, sys::Threading.CancellationToken cancellationToken, sys::Threading.CancellationTokenSource cancellationSource, int priority)
		: base(DataRequestKind.Send, record.Payload, result, id, offset, cancellationToken, cancellationSource, priority)
	{
		// The base constructor has already run, so a null owner here makes Initialize skip its own
		// base.Initialize call.
		Initialize(record, id, offset, state, result, cancellationToken, cancellationSource, priority, null);
	}

	protected SendRequest()
	{
	}

	public ContentType Status => Request.ContentType;

	public Optional<object> Payload => Request.Extensions;

	public Optional<CipherParameters2> Chunks
	{
		get => chunks;
		private set => chunks = value;
	}

	public IWriteRecordCounter Destination
	{
		get => destination;
		private set => destination = value;
	}

	public Segment<byte> Buffer2
	{
		get => buffer;
		private set => buffer = value;
	}

	public RecordPayload Request
	{
		get => request;
		private set => request = value;
	}

	/// <summary>
	/// With no state, or a state already disposed, nothing happens; after Cancel, the value
	/// returned by Retain is disposed instead of the stored item.
	/// </summary>
	public virtual void Drain()
	{
		Optional<ChannelStateBase> state = channelState;
		if (state.IsEmpty)
		{
			return;
		}

		ChannelStateBase item = state.GetValue();
		if (item.IsDisposed)
		{
			return;
		}

		if (cancelled)
		{
			item = item.Retain();
		}

		item.Dispose();
	}

	public virtual SendRequest WithBuffer(Segment<byte> buffer)
	{
		Buffer2 = buffer;
		return this;
	}

	public virtual void Cancel()
	{
		cancelled = true;
	}

	public void Initialize(RecordPayload record, int id, long offset, Optional<ChannelStateBase> state, ResultSource<int> result, sys::Threading.CancellationToken cancellationToken, sys::Threading.CancellationTokenSource cancellationSource, int priority, ExecutionOptions<SendRequest> owner)
	{
		if (owner != null)
		{
			// Only the pooled path initializes the base here, since the constructor path has done
			// it before.
			base.Initialize(DataRequestKind.Send, record.Payload, result, id, offset, cancellationToken, cancellationSource, priority);
		}

		if (record == null)
		{
			throw new sys::ArgumentNullException("sendDataInfo");
		}

		Request = record;
		// A null state is stored as None, so later HasValue checks never see null.
		channelState = (state != null ? state : Optional<ChannelStateBase>.None);
		if (channelState.HasValue)
		{
			Chunks = channelState.GetValue().ReceiveSlot;
			Destination = channelState.GetValue().RandomSource;
		}
		else
		{
			Chunks = Optional<CipherParameters2>.None;
			// Without a channel state, writes go to the null counter instead of leaving
			// Destination unset.
			Destination = RecordCounter2.NullCounter;
		}

		cancelled = false;
		this.owner = owner;
	}

	protected override void OnReset()
	{
		try
		{
			Drain();
			if (!ExtensionFlags2.ReleaseHandshakeOnReset)
			{
				// With the flag off, the handshake context and buffer are left alone, but the
				// finally block still returns the instance.
				return;
			}

			if (Status == ContentType.Handshake && Request.Extensions.HasValue && Request.Extensions.GetValue() is HandshakeContext context)
			{
				context.Dispose();
			}

			SecureMemory.Clear(Buffer2);
			Dispatch();
		}
		finally
		{
			// Runs even if Drain or Dispose throws, so the instance still goes back to its owner.
			if (!ExtensionFlags2.DisablePooling && owner != null)
			{
				owner.Return(this);
			}
		}
	}

	protected override void OnDispatch()
	{
		// Drops the segment reference so a reused instance carries no old buffer.
		Buffer2 = Segment<byte>.Empty;
	}

	sys::Threading.Tasks.Task IVisitable.AcceptVisitor(IVisitor visitor)
	{
		return visitor.Visit(this);
	}

	SendRequest IProtocolPeer.Self => this;

	int IProtocolPeer.Version2 => Data.Count;

	/// <summary>
	/// Leaves all fields at their defaults until Initialize is called.
	/// </summary>
	public static SendRequest Create()
	{
		return new SendRequest();
	}
}
