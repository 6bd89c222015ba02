/*
 * Wraps an outgoing record as a data request that can be pooled and reused. Initialize binds the
 * record and optional handshake state, copying the state's secret and sequence source into Chunks
 * and Trailer, or falling back to None and an empty counter. WithBuffer attaches the send buffer.
 * On reset, OnReset drains the handshake state, may dispose a handshake-context tag and release
 * the buffer, then puts the instance back in its pool. MarkCompleted changes which object Drain
 * disposes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 发送一条记录的可复用操作。
/// </summary>
internal class SendOperation : DataRequest, IHandshakeStep, IHandshakeHandler {
	private Optional<HandshakeStateBase> handshakeState;
	private ItemList<SendOperation> pool;
	/// <summary>
	/// Set by MarkCompleted and cleared by Initialize; volatile so the flag is read fresh in Drain.
	/// </summary>
	private volatile bool completed;

	/// <inheritdoc />
	public SendOperation(
		OutgoingRecord connectionInfo,
		int maxPacketSize,
		long sendQueueSize,
		Optional<HandshakeStateBase> readBufferAllocator,
		TaskCompleter<int> backlogSize,
		CancellationToken stopToken,
		CancellationTokenSource stopTokenSource,
		int loggerNameSuffix
	) : base(
		MessageDirection.Outgoing,
		connectionInfo.Payload,
		backlogSize,
		maxPacketSize,
		sendQueueSize,
		stopToken,
		stopTokenSource,
		loggerNameSuffix
	) => Initialize(
		connectionInfo,
		maxPacketSize,
		sendQueueSize,
		readBufferAllocator, backlogSize,
		stopToken,
		stopTokenSource,
		loggerNameSuffix,
		null
	);

	/// <summary>
	/// 用于派生类自行调用 <see cref="Initialize(OutgoingRecord, int, long, Optional{HandshakeStateBase}, TaskCompleter{int}, CancellationToken, CancellationTokenSource, int, ItemList{SendOperation})" />。
	/// </summary>
	protected SendOperation() { }

	/// <summary>
	/// 记录的内容类型。
	/// </summary>
	public RecordType2 State2 => DataInfo.ContentType;

	/// <summary>
	/// 记录附带的标记。
	/// </summary>
	public Optional<object> Response
		=> DataInfo.Tags;

	public Optional<HmacTransform> Chunks {
		get;
		private set;
	}

	public IEpochSequenceSource Trailer {
		get;
		private set;
	}

	public DataBuffer<byte> Buffer2 {
		get;
		private set;
	}

	/// <summary>
	/// 被封装的底层数据。
	/// </summary>
	public OutgoingRecord DataInfo {
		get;
		private set;
	}

	/// <summary>
	/// 释放关联的握手状态；已完成时释放其共享副本。
	/// </summary>
	public virtual void Drain() {
		var state = handshakeState;
		if (state.IsEmpty) return;

		var value = state.GetValue();
		if (value.IsDisposed) return;

		// Once completed, the value returned by Share is disposed instead of the held state
		// itself.
		if (completed) {
			value = value.Share();
		}

		value.Dispose();
	}

	/// <summary>
	/// 设置发送缓冲区。
	/// </summary>
	public virtual SendOperation WithBuffer(DataBuffer<byte> sendBuffer) {
		Buffer2 = sendBuffer;
		return this;
	}

	/// <summary>
	/// 标记操作已完成。
	/// </summary>
	public virtual void MarkCompleted() => completed = true;

	/// <summary>
	/// 构造该类后调用它来初始化对象状态。
	/// </summary>
	public void Initialize(
		OutgoingRecord connectionInfo,
		int maxPacketSize,
		long sendQueueSize,
		Optional<HandshakeStateBase> readBufferAllocator,
		TaskCompleter<int> backlogSize,
		CancellationToken stopToken,
		CancellationTokenSource stopTokenSource,
		int loggerNameSuffix,
		ItemList<SendOperation> serviceFactory
	) {
		// The base Initialize runs only when a pool is supplied; the constructor passes null
		// because its base constructor call already set these values.
		if (serviceFactory != null) {
			Initialize(
				MessageDirection.Outgoing,
				connectionInfo.Payload,
				backlogSize,
				maxPacketSize,
				sendQueueSize,
				stopToken,
				stopTokenSource,
				loggerNameSuffix
			);
		}

		if (connectionInfo == null) throw new ArgumentNullException("sendDataInfo");
		DataInfo = connectionInfo;

		// A null argument becomes None, so the HasValue check below is always safe.
		handshakeState = readBufferAllocator ?? Optional<HandshakeStateBase>.None;

		if (handshakeState.HasValue) {
			var state = handshakeState.GetValue();
			Chunks = state.ClientSecret;
			Trailer = state.Buffer;
		} else {
			Chunks = Optional<HmacTransform>.None;
			// Without handshake state there is no secret, and the sequence source falls back to
			// the empty counter.
			Trailer = RecordCounter.Empty;
		}

		completed = false;
		pool = serviceFactory;
	}

	/// <summary>
	/// 重置时释放握手资源与缓冲区，并归还到池中。
	/// </summary>
	protected override void OnReset() {
		try {
			Drain();

			// When the flag is off, the method returns right after Drain, so the tag and buffer
			// are left alone and Finish is skipped; the finally block still runs.
			if (!FeatureFlags3.IsEnabled) return;

			if (State2 == RecordType2.Handshake && DataInfo.Tags.HasValue) {
				if (DataInfo.Tags.GetValue() is HandshakeContext2 context) {
					context.Dispose();
				}
			}

			SegmentExtensions.ReleaseBuffer(Buffer2);
			Finish();
		} finally {
			// Returning to the pool sits in finally so it happens even if a release step throws,
			// but only when the flag is on and a pool was given.
			if (FeatureFlags3.AllowEarlyData) {
				pool?.Add(this);
			}
		}
	}

	/// <summary>
	/// Drops the reference to the released buffer so a pooled instance does not keep it.
	/// </summary>
	protected override void OnFinish()
		=> Buffer2 = DataBuffer<byte>.Empty;

	Task IHandshakeHandler.HandleAsync(ChannelNode node) => node.ProcessAsync((IHandshakeStep)this);
	SendOperation IHandshakeStep.Context => this;
	/// <summary>
	/// Reports the position of the base class Buffer, not Buffer2.
	/// </summary>
	int IHandshakeStep.Index => Buffer.Position;

	/// <summary>
	/// 创建一个未初始化的操作。
	/// </summary>
	public static SendOperation Create()
		=> new SendOperation();
}
