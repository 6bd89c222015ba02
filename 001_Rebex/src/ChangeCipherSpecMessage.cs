/// <summary>
/// Holds the one-byte ChangeCipherSpec payload, with Marker set to 1. Bytes copies that value when
/// constructed, so a later Marker change leaves Bytes as it is. Default is a shared instance.
/// </summary>
internal class ChangeCipherSpecMessage
{
  private readonly Segment<byte> bytes;

  private byte marker;

  public byte Marker
  {
    get
    {
      return marker;
    }
    set
    {
      marker = value;
    }
  }

  public Segment<byte> Bytes
  {
    get
    {
      return bytes;
    }
  }

  public ChangeCipherSpecMessage()
  {
    Marker = 1;
    bytes = (Segment<byte>)new byte[]
    {
      Marker
    };
  }

  public static readonly ChangeCipherSpecMessage Default = new ChangeCipherSpecMessage();
}
