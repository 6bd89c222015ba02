/// <summary>
/// Holds one handshake message together with an optional key-schedule state and a label read from
/// the message name, and governs their release. A context built complete stores the result of
/// Retain for any present state, and Dispose disposes that state only while IsComplete is still
/// true, so after MarkIncomplete it is left undisposed. The message is disposed only when
/// ownsMessage was true. Every getter except IsComplete throws after Dispose, and repeat Dispose
/// calls do nothing.
/// </summary>
internal sealed class HandshakeContext : System.IDisposable
{
	private readonly HandshakeMessage handshakeMessage;

	private readonly bool ownsMessage;

	private readonly Optional<ChannelStateBase> keySchedule;

	private bool disposed;

	private string protocolLabel;

	private bool isComplete;

	public bool IsComplete
	{
		get
		{
			return isComplete;
		}
		private set
		{
			isComplete = value;
		}
	}

	public HandshakeMessage HandshakeMessage
	{
		get
		{
			ThrowIfDisposed();
			return handshakeMessage;
		}
	}

	public Optional<ChannelStateBase> KeySchedule
	{
		get
		{
			ThrowIfDisposed();
			return keySchedule;
		}
	}

	public string ProtocolLabel
	{
		get
		{
			ThrowIfDisposed();
			return protocolLabel;
		}
	}

	public HandshakeContext(HandshakeMessage handshakeMessage, Optional<ChannelStateBase> keySchedule, bool isComplete = false, bool ownsMessage = false)
	{
		if (handshakeMessage == null)
		{
			throw new System.ArgumentNullException("handshakeMessage");
		}
		if (keySchedule == null)
		{
			throw new System.ArgumentNullException("keySchedule");
		}
		IsComplete = isComplete;
		this.handshakeMessage = handshakeMessage;
		this.ownsMessage = ownsMessage;
		this.keySchedule = Enumerables.Map(keySchedule, (ChannelStateBase state) => (!isComplete) ? state : state.Retain());
		// The label is read once here and does not follow later changes to the message.
		protocolLabel = handshakeMessage.GetMessageName();
		disposed = false;
	}

	public void MarkIncomplete()
	{
		ThrowIfDisposed();
		IsComplete = false;
	}

	public void Dispose()
	{
		if (disposed)
		{
			return;
		}
		if (IsComplete)
		{
			keySchedule.Match(delegate(ChannelStateBase state)
			{
				state.Dispose();
			}, delegate
			{
			});
		}
		if (ownsMessage)
		{
			handshakeMessage.Dispose();
		}
		disposed = true;
	}

	private void ThrowIfDisposed()
	{
		if (disposed)
		{
			ThrowHelper.ThrowObjectDisposed(GetType());
		}
	}
}
