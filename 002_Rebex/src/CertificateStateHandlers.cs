/*
 * Builds flow-step callbacks that feed handshake messages into a certificate state and either pass
 * the incoming result through unchanged or, once the state reports pending output, replace it with
 * the result of advancing that state. The state is captured by the returned lambda, so every
 * invocation of one callback shares it. Advancing takes the pending record buffer from the flow
 * context's State.
 */
using System;

/// <summary>
/// Common utility functions for mapping TLS states.
/// </summary>
internal static class CertificateStateHandlers
{

	public static Func<TlsResult<HandshakeMessage2>, Unit, IFlowContext, OutputBatch<Unit, TlsResult<HandshakeMessage2>>>
		CreateHandshakeHandler(CertificateStateBase state)
	{
		if (state is null)
			throw new ArgumentNullException(nameof(state));

		return (result, unit, context) =>
		{
			if (!ProcessAndCheckOutput(result.Value, state))
				return OutputFactory.CreateSingleOutput<TlsResult<HandshakeMessage2>, Unit>(Unit.Value, result);
			else
				return AdvanceState<HandshakeMessage2>(state, context);
		};
	}

	public static Func<TlsResult<StateTransition>, Unit, IFlowContext, OutputBatch<Unit, TlsResult<StateTransition>>>
	CreateCertificateHandler(CertificateStateBase state)
	{
		if (state is null)
			throw new ArgumentNullException(nameof(state));

		return (result, unit, context) =>
		{
			foreach (HandshakeContext2 handshake in result.Value.Handshakes)
			{
				var message = handshake.HandshakeMessage;
				// Pseudo messages are skipped; the first real message that yields pending output
				// ends the loop, so later handshakes in that transition are not fed in.
				if (!message.IsPseudoMessage)
					if (ProcessAndCheckOutput(message, state))
						return CertificateStateHandlers.AdvanceState<StateTransition>(state, context);
			}

			return OutputFactory.CreateSingleOutput<TlsResult<StateTransition>, Unit>(Unit.Value, result);
		};
	}

	private static bool ProcessAndCheckOutput(HandshakeMessage2 message, CertificateStateBase state)
	{
		// A finished state takes no more messages, so each state advances at most once through
		// these handlers.
		if (state.IsFinished == true) return false;

		state.ProcessMessage(message);
		return state.HasPendingOutput;
	}

	private static OutputBatch<Unit, TlsResult<T>> AdvanceState<T>(CertificateStateBase state, IFlowContext context)
	{
		var buffer = context.State as PendingMessageBuffer;
		var alert = state.Advance(buffer);

		return OutputFactory.CreateSingleOutput<TlsResult<T>, Unit>(Unit.Value, ResultMonadExtensions.AsResult<T>(alert));
	}
}
