internal partial class StateTransition
{
	private ConnectionInfo stateKind;

	private ConnectionState nextState;

	/// <summary>
	/// The messages that go with the move, each wrapped in a HandshakeContext; the segment is empty
	/// when there are none.
	/// </summary>
	private Segment<HandshakeContext> handshakes;

	private Optional<ChannelStateBase> keySchedule;

	public ConnectionInfo StateKind
	{
		get
		{
			return stateKind;
		}
		private set
		{
			stateKind = value;
		}
	}

	public ConnectionState NextState
	{
		get
		{
			return nextState;
		}
		private set
		{
			nextState = value;
		}
	}

	public Segment<HandshakeContext> Handshakes
	{
		get
		{
			return handshakes;
		}
		private set
		{
			handshakes = value;
		}
	}

	public Optional<ChannelStateBase> KeySchedule
	{
		get
		{
			return keySchedule;
		}
		private set
		{
			keySchedule = value;
		}
	}

	/// <summary>
	/// Carries no handshake messages, because the segment is empty.
	/// </summary>
	public StateTransition(ConnectionState nextState)
		: this(nextState, Segment<HandshakeContext>.Empty)
	{
	}

	/// <summary>
	/// A single message is turned into a one-element segment, with no key schedule.
	/// </summary>
	public StateTransition(ConnectionState nextState, HandshakeMessage handshakeMessage)
		: this(nextState, new HandshakeContext[1] { new HandshakeContext(handshakeMessage, Optional<ChannelStateBase>.None) })
	{
	}

	/// <summary>
	/// StateKind and KeySchedule are copied from nextState here, once, so reassigning its StateId
	/// or Records later does not change them. handshakes is stored as given.
	/// </summary>
	public StateTransition(ConnectionState nextState, Segment<HandshakeContext> handshakes)
	{
		if (nextState == null)
		{
			throw new System.ArgumentNullException("nextState");
		}
		NextState = nextState;
		StateKind = nextState.StateId;
		KeySchedule = nextState.Records;
		Handshakes = handshakes;
	}

	/// <summary>
	/// Prints only the state kind, not the messages or the key schedule.
	/// </summary>
	public override string ToString()
	{
		return StringFormatter.Format("NextState: {0}", new object[1] { StateKind });
	}
}
