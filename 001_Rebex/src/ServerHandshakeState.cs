/*
 * Tracks the server side of a handshake. It keeps only the first ClientHello, and a Finished
 * message clears it. HandshakeOutput is that ClientHello's negotiated version passed through
 * TlsVersionExtensions.Normalize, so the state can complete as soon as a ClientHello yields a
 * version. BuildResult then builds a Tls13DowngradeAlert error from the ClientHello and the
 * flight's last record, and disposes the ClientHello.
 */
using System;
using System.Linq;

internal class ServerHandshakeState : HandshakeState
{
  public override Optional<ProtocolVersion> HandshakeOutput
  {
    get
    {
      bool flag = !ReceivedMessage.HasValue;
      bool flag2 = flag;
      Optional<ProtocolVersion> result;
      if (flag2)
      {
        result = Optional<ProtocolVersion>.None;
      }
      else
      {
        // Normalize is applied to the version taken from the held ClientHello.
        result = Enumerables.Map<ProtocolVersion, ProtocolVersion>(ReceivedMessage.GetValue().GetNegotiatedVersion(), (ProtocolVersion version) => TlsVersionExtensions.Normalize(version));
      }
      return result;
    }
  }

  public override void ProcessMessage(HandshakeMessage message)
  {
    HandshakeType type = message.Header.MessageType;
    if (type == HandshakeType.Finished)
      this.ResetMessages();
    // The server keeps only the first ClientHello message. Every other message type is ignored, except
    // that Finished clears the kept messages.
    bool flag = message.Header.MessageType != HandshakeType.ClientHello;
    if (flag)
      return;
    if (ReceivedMessage.IsNone)
      ReceivedMessage = message;
  }

  public ServerHandshakeState() : base(AlertLevel.Server)
  {
  }

  protected override ErrorFactory BuildResult(BufferedFlight flight)
  {
    DeserializeRecordResult lastRecord = flight.Records.Last<DeserializeRecordResult>();
    Segment<byte> received = ReceivedMessage.GetValue().Bytes;
    // The last record's Data and FragmentStart are joined and copied into an array for the alert,
    // next to the stored ClientHello bytes.
    Segment<byte> fragment = SegmentExtensions.Concat<byte>(lastRecord.Data, lastRecord.FragmentStart);
    byte[] array = fragment.GetArray();
    Exception error = new Tls13DowngradeAlert(EndPointRole, HandshakeOutput.GetValue(), received, (Segment<byte>)array);
    ErrorFactory result = new ErrorFactory(Optional<Alert>.None, (Optional<Exception>)error, true);
    // The ClientHello is disposed only after the alert has taken its bytes and version; Handle
    // then clears the reference.
    ReceivedMessage.GetValue().Dispose();
    return result;
  }
}
