/*
 * Tracks the client side of a handshake. It holds the first ClientHello as ReceivedMessage and the
 * first ServerHello as PendingMessage, and a Finished message clears both. HandshakeOutput is the
 * version negotiated by the held ServerHello. BuildResult turns the held messages and the flight's
 * last record into a Tls13DowngradeAlert error.
 */
using System;
using System.Linq;

internal class ClientHandshakeState2 : HandshakeState
{
  public override Optional<ProtocolVersion> HandshakeOutput
  {
    get
    {
      bool flag = !PendingMessage.HasValue;
      // With no ServerHello held, the output is None, so IsComplete stays false.
      return flag ? Optional<ProtocolVersion>.None : PendingMessage.GetValue().GetNegotiatedVersion();
    }
  }

  public override void ProcessMessage(HandshakeMessage message)
  {
    HandshakeType type = message.Header.MessageType;
    // Finished clears both held messages first; since it is neither hello, nothing from it is
    // stored afterwards.
    if (type == HandshakeType.Finished)
      this.ResetMessages();
    bool flag = message.Header.MessageType == HandshakeType.ClientHello;
    if (flag)
    {
      // Only the first ClientHello message is kept; later ones are ignored.
      if (ReceivedMessage.IsNone)
        ReceivedMessage = message;
      return;
    }
    // Only the first ServerHello is held; later ones leave PendingMessage unchanged.
    bool flag2 = message.Header.MessageType == HandshakeType.ServerHello && !PendingMessage.HasValue;
    if (flag2)
      PendingMessage = message;
  }

  public ClientHandshakeState2() : base(AlertLevel.Client)
  {
  }

  protected override ErrorFactory BuildResult(BufferedFlight flight)
  {
    DeserializeRecordResult lastRecord = flight.Records.Last<DeserializeRecordResult>();
    // The last record's Data and FragmentStart are joined and copied to an array, which goes into
    // the alert along with the stored ClientHello bytes.
    Segment<byte> fragment = SegmentExtensions.Concat<byte>(lastRecord.Data, lastRecord.FragmentStart);
    byte[] array = fragment.GetArray();
    HandshakeMessage pending = PendingMessage.GetValue();
    Segment<byte> received = ReceivedMessage.GetValue().Bytes;
    Exception error = new Tls13DowngradeAlert(EndPointRole, HandshakeOutput.GetValue(), received, (Segment<byte>)array);
    ErrorFactory result = new ErrorFactory(Optional<Alert>.None, (Optional<Exception>)error, true);
    // The ServerHello is disposed only after the alert has read its negotiated version through
    // HandshakeOutput.
    pending.Dispose();
    return result;
  }
}
