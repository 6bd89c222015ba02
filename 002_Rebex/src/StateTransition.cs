/*
 * Records the outcome of one handshake step: the state to move to, its message type and key
 * schedule, and the handshake contexts produced along the way. The message type and key schedule
 * are copied from the state once, at construction, and returned as stored afterwards.
 */
using System;

internal class StateTransition
{
    private HandshakeMessageType nextStateKind;
    private IHandshakeMessage nextState;
    private DataBuffer<HandshakeContext2> handshakes;
    private Optional<HandshakeStateBase> keySchedule;
    /// <summary>
    /// With no messages, Handshakes is the empty buffer.
    /// </summary>
    public StateTransition(IHandshakeMessage nextState) : this(nextState, DataBuffer<HandshakeContext2>.Empty)
    {
    }
    /// <summary>
    /// Wraps a single message in a HandshakeContext2 that holds the next state's Payload. The
    /// context neither shares the payload nor owns the message, so disposing it releases neither.
    /// </summary>
    public StateTransition(IHandshakeMessage nextState, HandshakeMessage2 handshakeMessage) : this(nextState, new HandshakeContext2[] { new HandshakeContext2(handshakeMessage, nextState.Payload, false, false) })
    {
    }
    public StateTransition(IHandshakeMessage nextState, DataBuffer<HandshakeContext2> handshakes)
    {
        if (nextState == null) throw new ArgumentNullException("nextState");
        NextState = nextState;
        NextStateKind = nextState.MessageType;
        KeySchedule = nextState.Payload;
        Handshakes = handshakes;
    }
    public HandshakeMessageType NextStateKind
    {
        get
        {
            return nextStateKind;
        }
        private set
        {
            nextStateKind = value;
        }
    }
    public IHandshakeMessage NextState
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
    public DataBuffer<HandshakeContext2> Handshakes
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
    public Optional<HandshakeStateBase> KeySchedule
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
    public override string ToString()
    {
        return StringFormatter.Format("NextState: {0}", new object[] { NextStateKind });
    }
}
