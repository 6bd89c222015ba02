/*
 * Builds pipeline delegates that feed handshake messages into a HandshakeState. The request
 * handler takes one message. The response handler walks the handshakes of a state transition in
 * order. Each message goes through TryAdvance. While the state is incomplete, the input passes
 * through unchanged. Once a message makes the state complete, Finish replaces the output with a
 * failure built by the state's Handle. Handle marks the state finished, so any later input passes
 * through untouched.
 */
using System;

internal static class HandshakeFlow2
{
  public static Func<AsyncResult<HandshakeMessage>, Unit, CallOptions, OutputMessage<Unit, AsyncResult<HandshakeMessage>>> CreateRequestHandler(HandshakeState state)
  {
    bool flag = state == null;
    bool flag2 = flag;
    Func<AsyncResult<HandshakeMessage>, Unit, CallOptions, OutputMessage<Unit, AsyncResult<HandshakeMessage>>> result;
    if (flag2)
    {
      throw new ArgumentNullException("state");
    }
    else
    {
      result = delegate(AsyncResult<HandshakeMessage> message, Unit unit, CallOptions options)
      {
        // A message that leaves the state incomplete is forwarded as it came; one that completes
        // it is replaced by the failure from Finish.
        bool flag3 = !HandshakeFlow2.TryAdvance(message.Value, state);
        OutputMessage<Unit, AsyncResult<HandshakeMessage>> result2;
        if (flag3)
        {
          result2 = OutputBuilder.CreateSingle<AsyncResult<HandshakeMessage>, Unit>(Unit.Value, message);
        }
        else
        {
          result2 = HandshakeFlow2.Finish<HandshakeMessage>(state, options);
        }
        return result2;
      };
    }
    return result;
  }

  public static Func<AsyncResult<StateTransition>, Unit, CallOptions, OutputMessage<Unit, AsyncResult<StateTransition>>> CreateResponseHandler(HandshakeState state)
  {
    bool flag = state == null;
    bool flag2 = flag;
    Func<AsyncResult<StateTransition>, Unit, CallOptions, OutputMessage<Unit, AsyncResult<StateTransition>>> result;
    if (flag2)
    {
      throw new ArgumentNullException("state");
    }
    else
    {
      result = delegate(AsyncResult<StateTransition> transition, Unit unit, CallOptions options)
      {
        Segment<HandshakeContext>.Enumerator2 enumerator = transition.Value.Handshakes.GetEnumerator();
        try
        {
          // The first message that completes the state ends the loop, so later handshakes in the
          // same transition are not given to the state.
          while (enumerator.MoveNext())
          {
            HandshakeMessage message = enumerator.Current.HandshakeMessage;
            // Pseudo messages are skipped and never reach the state.
            if (!message.IsPseudoMessage)
            {
              bool flag3 = HandshakeFlow2.TryAdvance(message, state);
              if (flag3)
              {
                return HandshakeFlow2.Finish<StateTransition>(state, options);
              }
            }
          }
        }
        finally
        {
          enumerator.Dispose();
        }
        return OutputBuilder.CreateSingle<AsyncResult<StateTransition>, Unit>(Unit.Value, transition);
      };
    }
    return result;
  }

  private static bool TryAdvance(HandshakeMessage message, HandshakeState state)
  {
    // After Handle has marked the state finished, ProcessMessage is no longer called and this
    // always returns false.
    if (state.IsFinished)
    {
      return false;
    }
    state.ProcessMessage(message);
    // Complete means not yet finished and the subclass reports a HandshakeOutput value.
    return state.IsComplete;
  }

  private static OutputMessage<Unit, AsyncResult<T>> Finish<T>(HandshakeState state, CallOptions options)
  {
    // If the request is not a BufferedFlight, flight is null and the state's BuildResult receives null.
    BufferedFlight flight = options.Request as BufferedFlight;
    // Handle builds the error, then sets IsFinished and clears the messages, so through these
    // handlers Finish runs at most once per state.
    AsyncResult<T> result = DeferredExtensions.Failure<T>(state.Handle(flight));
    return OutputBuilder.CreateSingle<AsyncResult<T>, Unit>(Unit.Value, result);
  }
}
