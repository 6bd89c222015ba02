/*
 * Serves as the base for the client and server handshake trackers. It holds the endpoint role, a
 * received and a pending message, and a finished flag. Subclasses decide in ProcessMessage which
 * messages to keep and derive HandshakeOutput from them. IsComplete turns true once that output
 * exists. Handle then asks the subclass for its error, marks the state finished and clears the
 * messages. Create chooses the subclass from the role.
 */
using System;

internal abstract class HandshakeState
{
  private AlertLevel endPointRole;

  private Optional<HandshakeMessage> receivedMessage;

  private Optional<HandshakeMessage> pendingMessage;

  private bool isFinished;

  public abstract Optional<ProtocolVersion> HandshakeOutput { get; }

  public AlertLevel EndPointRole
  {
    get
    {
      return endPointRole;
    }
    private set
    {
      endPointRole = value;
    }
  }

  public Optional<HandshakeMessage> ReceivedMessage
  {
    get
    {
      return receivedMessage;
    }
    set
    {
      receivedMessage = value;
    }
  }

  public Optional<HandshakeMessage> PendingMessage
  {
    get
    {
      return pendingMessage;
    }
    set
    {
      pendingMessage = value;
    }
  }

  public bool IsComplete
  {
    get
    {
      bool flag = !IsFinished;
      // Once Handle sets IsFinished, this stays false whatever the output.
      return flag && HandshakeOutput.HasValue;
    }
  }

  public bool IsFinished
  {
    get
    {
      return isFinished;
    }
    private set
    {
      isFinished = value;
    }
  }

  public void ResetMessages()
  {
    ReceivedMessage = Optional<HandshakeMessage>.None;
    PendingMessage = Optional<HandshakeMessage>.None;
  }

  public ErrorFactory Handle(BufferedFlight flight)
  {
    // BuildResult must run before the reset, because subclasses read the held messages and
    // HandshakeOutput; clearing first would leave them without values.
    ErrorFactory result = this.BuildResult(flight);
    IsFinished = true;
    this.ResetMessages();
    return result;
  }

  protected HandshakeState(AlertLevel endPointRole)
  {
    // The default AlertLevel value is refused, so every state has a non-default role.
    bool flag = endPointRole == default(AlertLevel);
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentException("endPointRole");
    EndPointRole = endPointRole;
    // A new state starts with both messages empty.
    this.ResetMessages();
  }

  public static HandshakeState Create(AlertLevel endPointRole)
  {
    // Any role other than Client gets the server-side state.
    return endPointRole != AlertLevel.Client ? (HandshakeState)new ServerHandshakeState() : new ClientHandshakeState2();
  }

  public abstract void ProcessMessage(HandshakeMessage message);

  protected abstract ErrorFactory BuildResult(BufferedFlight flight);
}
