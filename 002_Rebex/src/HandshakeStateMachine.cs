/*
 * Drives a handshake state machine one received message at a time. CreateTransition first checks
 * that the initial state accepts the entry pseudo-message. It then returns a step that feeds the
 * message to the current state and checks each resulting transition with the validator. The step
 * keeps feeding follow-up pseudo-messages, such as entry into a new state or a pseudo handshake in
 * the transition, until none remain. Alerts move the machine into a failure state built by
 * TransformState, and the step returns the final state with the last result.
 */
using System;

internal static class HandshakeStateMachine
{
    public const string HandshakeTransitionError =
        "Handshake transition is not allowed: Initial state {0} - target state {1} - message {2}.";

    public static Func<HandshakeMessage2, IHandshakeMessage, OutputBatch<IHandshakeMessage, TlsResult<StateTransition>>> CreateTransition(
        IHandshakeMessage initialState,
        IHandshakeFactory stateMachineInformationProvider,
        IHandshakeValidator handshakeStateMachineDescriptor)
    {
        if (initialState == null)
            throw new ArgumentNullException(nameof(initialState));
        if (handshakeStateMachineDescriptor == null)
            throw new ArgumentNullException(nameof(handshakeStateMachineDescriptor));

        // The initial state is probed once with the entry pseudo-message, so an unusable state
        // fails at creation with ArgumentException and not on the first message.
        var defectiveState = initialState.HandleMessage(EntryNewStatePseudoMessage.Instance);
        if (defectiveState.IsError)
            throw new ArgumentException(defectiveState.Error.Message, nameof(initialState));

        return (message, stateBackup) =>
        {
            // The state carried over from the previous call wins; initialState is used only when
            // none is passed in.
            var currentState = stateBackup ?? initialState;
            Optional<HandshakeMessage2> pendingMessage = message;
            // This is only a starting value: the do loop runs at least once and overwrites it.
            var transmittedMessageAttempt = FallbackState;

            do
            {
                var incomingMessage = pendingMessage.GetValue();
                transmittedMessageAttempt = incomingMessage.Accept(currentState);

                currentState = transmittedMessageAttempt.Match(
                    alert => TransformState(alert, stateMachineInformationProvider, currentState),
                    transition =>
                    {
                        var targetState = transition.NextState;

                        // A transition the validator rejects becomes an internal error alert, and
                        // the failure state is derived from the current state.
                        if (!handshakeStateMachineDescriptor.IsCompatible(currentState, targetState, incomingMessage))
                        {
                            transmittedMessageAttempt = InvalidTlsState(currentState, targetState, incomingMessage);
                            return TransformState(transmittedMessageAttempt.Error, stateMachineInformationProvider, currentState);
                        }

                        // Entering a different state queues an entry pseudo-message, so the new
                        // state handles its own entry on the next pass.
                        if (!targetState.Equals(currentState))
                        {
                            pendingMessage = new EntryNewStatePseudoMessage(transition);
                            return targetState;
                        }

                        var pseudoHandshake = transition.Handshakes.Find(handshake => handshake.HandshakeMessage.IsPseudoMessage);
                        if (pseudoHandshake != null)
                        {
                            pendingMessage = pseudoHandshake.HandshakeMessage;
                            return targetState;
                        }

                        pendingMessage = Optional<HandshakeMessage2>.None;
                        return targetState;
                    });
            } while (pendingMessage.HasValue && transmittedMessageAttempt.HasValue);

            return OutputFactory.CreateSingleOutput(currentState, transmittedMessageAttempt);
        };
    }

    private static IHandshakeMessage TransformState(TlsAlert alert,
                                                    IHandshakeFactory stateMachineInformationProvider,
                                                    IHandshakeMessage state)
    {
        // Closed and MessageHash states are returned unchanged, so a further alert does not
        // rebuild a state that is already one of these.
        if (state.MessageType == HandshakeMessageType.Closed || state.MessageType == HandshakeMessageType.MessageHash)
            return state;

        // States whose Role is ReadPhase.Header fall back to ServerKeyExchange, and every other
        // role goes to MessageHash. The new state is entered with its own entry pseudo-message
        // before it is returned.
        var newState = state.Role != ReadPhase.Header
            ? stateMachineInformationProvider.Create(state, HandshakeMessageType.MessageHash)
            : stateMachineInformationProvider.Create(state, HandshakeMessageType.ServerKeyExchange);

        newState.HandleMessage(new EntryNewStatePseudoMessage(new StateTransition(newState)));
        return newState;
    }

    public static bool MatchesHandshake(TlsResult<HandshakeMessage2> result, IFlowContext context)
    {
        return result.Match(
            alert => true,
            message => message.Header.MessageType != AlertDescription2.InternalError);
    }

    private static TlsResult<StateTransition> InvalidTlsState(
        IHandshakeMessage initialState,
        IHandshakeMessage newState,
        HandshakeMessage2 message)
    {
        return ResultMonadExtensions.AsResult<StateTransition>(
            TlsAlert.InternalErrorAlert(new TlsErrorException(StringFormatter.Format(
                HandshakeTransitionError,
                initialState.MessageType, newState.MessageType, message.GetName()))));
    }

    private static readonly TlsResult<StateTransition> FallbackState =
        new TlsResult<StateTransition>(TlsAlert.InternalErrorAlert(Optional<Exception>.None));
}
