using System;
using System.Net;

/// <summary>
/// Contains factory methods that create the transition handler of the handshake state machine.
/// </summary>
internal static class HandshakeStateMachine
{
	public const string InvalidTransitionMessage = "Handshake transition is not allowed: Initial state {0} - target state {1} - message {2}.";

	private static readonly AsyncResult<StateTransition> NoTransition = new AsyncResult<StateTransition>(ErrorFactory.Create(Optional<Exception>.None));

	/// <summary>
	/// Returns the action that is executed by the state machine when a handshake message is processed.
	/// </summary>
	/// <param name="initialState">The initial state.</param>
	/// <param name="transitionStates">Provides the states that a transition leads to.</param>
	/// <param name="clientHandshakeStateMachine">The descriptor of the handshake state machine.</param>
	/// <returns>
	/// Returns the action that is executed when a handshake message is processed.
	/// </returns>
	/// <exception cref="T:System.ArgumentNullException">Thrown when <paramref name="initialState" /> or <paramref name="clientHandshakeStateMachine" /> is null.</exception>
	public static Func<HandshakeMessage, ConnectionState, OutputMessage<ConnectionState, AsyncResult<StateTransition>>> CreateTransitionHandler(ConnectionState initialState, ConnectionContext transitionStates, ExtensionComparerBase clientHandshakeStateMachine)
	{
		if (initialState == null)
		{
			throw new ArgumentNullException("initialState");
		}
		if (clientHandshakeStateMachine == null)
		{
			throw new ArgumentNullException("handshakeStateMachineDescriptor");
		}
		// The initial state must accept the entry message; failing that, the factory throws before
		// any message is handled.
		AsyncResult<StateTransition> b = initialState.HandleMessage(EntryNewStateMessage.Instance);
		if (b.IsFailure)
		{
			throw new ArgumentException("initialState", b.Error.Message);
		}
		// A null state from the caller means the machine is still in its initial state.
		return (HandshakeMessage handshakeMessage, ConnectionState state) => HandleMessageTransition(clientHandshakeStateMachine, state ?? initialState, transitionStates, handshakeMessage);
	}

	private static OutputMessage<ConnectionState, AsyncResult<StateTransition>> HandleMessageTransition(ExtensionComparerBase descriptor, ConnectionState currentState, ConnectionContext transitionStates, HandshakeMessage handshakeMessage)
	{
		Optional<HandshakeMessage> pendingMessages = handshakeMessage;
		AsyncResult<StateTransition> result = NoTransition;
		// One message may cause a chain of steps: entering a new state or a pseudo message queues
		// another pass, until nothing is pending or a step fails.
		do
		{
			HandshakeMessage message = pendingMessages.GetValue();
			result = message.AcceptChecked(currentState);
			currentState = result.Match((ErrorFactory error) => GetErrorState(error, transitionStates, currentState), delegate(StateTransition transition)
			{
				ConnectionState nextState = transition.NextState;
				// A transition the descriptor does not allow becomes a protocol violation and
				// moves the machine to an error state.
				if (!descriptor.IsValidTransition(currentState, nextState, message))
				{
					result = CreateErrorState(currentState, nextState, message);
					return GetErrorState(result.Error, transitionStates, currentState);
				}
				// A state change queues an entry message so the new state runs its entry handling
				// in the same call.
				if (!nextState.Equals(currentState))
				{
					pendingMessages = new EntryNewStateMessage(transition);
					return nextState;
				}
				HandshakeContext context = transition.Handshakes.Find((HandshakeContext handshake) => handshake.HandshakeMessage.IsPseudoMessage);
				if (context != null)
				{
					pendingMessages = context.HandshakeMessage;
					return nextState;
				}
				pendingMessages = Optional<HandshakeMessage>.None;
				return nextState;
			});
		}
		while (pendingMessages.HasValue && result.IsSuccess);
		return OutputBuilder.CreateSingle(currentState, result);
	}

	private static ConnectionState GetErrorState(ErrorFactory error, ConnectionContext transitionStates, ConnectionState state)
	{
		// Closed and Failed states are final and are kept as they are on further errors.
		if (state.StateId == ConnectionInfo.Closed || state.StateId == ConnectionInfo.Failed)
		{
			return state;
		}
		// A fatal alert level leads to Aborted; any other level leads to Failed.
		ConnectionState errorState = (state.EndPointRole == AlertLevel.Fatal) ? transitionStates.Create(state, ConnectionInfo.Aborted) : transitionStates.Create(state, ConnectionInfo.Failed);
		// The error state is sent its entry message before it is returned.
		errorState.HandleMessage(new EntryNewStateMessage(new StateTransition(errorState)));
		return errorState;
	}

	/// <summary>
	/// Returns true if the result holds a handshake message other than a hello request, or an error.
	/// </summary>
	/// <param name="rq">The received handshake message.</param>
	/// <param name="options">The call options.</param>
	/// <returns></returns>
	public static bool HasAllowedMessage(AsyncResult<HandshakeMessage> rq, CallOptions options)
	{
		return rq.Match((ErrorFactory error) => true, (HandshakeMessage message) => message.Header.MessageType != HandshakeType.HelloRequest);
	}

	private static AsyncResult<StateTransition> CreateErrorState(ConnectionState previousState, ConnectionState currentState, HandshakeMessage handshakeMessage)
	{
		return DeferredExtensions.Failure<StateTransition>(ErrorFactory.Create(new ProtocolViolationException(StringFormatter.Format(InvalidTransitionMessage, previousState.StateId, currentState.StateId, handshakeMessage.GetMessageName()))));
	}
}
