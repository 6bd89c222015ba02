using System;
using System.Linq;

internal class ServerHandshakeState : HandshakeState
{
  public override Optional<ProtocolVersion> HandshakeOutput
  {
    get
    {
      bool flag = !ReceivedMessage.aeg;
      bool flag2 = flag;
      Optional<ProtocolVersion> result;
      if (flag2)
      {
        result = Optional<ProtocolVersion>.fsk;
      }
      else
      {
        // Unlike the client side, the server normalizes the version read from the received
        // message.
        result = Enumerables.Map<ProtocolVersion, ProtocolVersion>(ReceivedMessage.ssk().GetNegotiatedVersion(), (ProtocolVersion version) => TlsVersionExtensions.Normalize(version));
      }
      return result;
    }
  }

  public override void ProcessMessage(HandshakeMessage message)
  {
    HandshakeType type = message.Header.isw;
    if (type == HandshakeType.Finished)
      this.ResetMessages();
    // The server keeps only the first inv message. Every other message type is ignored, except
    // that Finished clears the kept messages.
    bool flag = message.Header.isw != HandshakeType.inv;
    if (flag)
      return;
    if (ReceivedMessage.aef)
      ReceivedMessage = message;
  }

  public ServerHandshakeState() : base(AlertLevel.bsh)
  {
  }

  protected override ErrorFactory BuildResult(BufferedFlight flight)
  {
    DeserializeRecordResult lastRecord = flight.Records.Last<DeserializeRecordResult>();
    Segment<byte> received = ReceivedMessage.ssk().Bytes;
    Segment<byte> fragment = SegmentExtensions.Concat<byte>(lastRecord.Data, lastRecord.FragmentStart);
    byte[] array = fragment.GetArray();
    Exception error = new Tls13DowngradeAlert(EndPointRole, HandshakeOutput.ssk(), received, (Segment<byte>)array);
    ErrorFactory result = new ErrorFactory(Optional<Alert>.fsk, (Optional<Exception>)error, true);
    // Disposed last, since received and HandshakeOutput still read from this message above.
    ReceivedMessage.ssk().Dispose();
    return result;
  }
}
