/*
 * Decodes a two-byte alert record from a big-endian reader into an Alert, with the level in the
 * first byte and the description in the second.
 */
using System;

internal class AlertReader
{
  public virtual Alert Read(BigEndianReader reader)
  {
    bool flag = reader == null;
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentNullException("bigEndianReader");
    // The length is checked before any byte is read, so one, three or more bytes fail as a decode
    // error.
    bool flag3 = reader.DataLength != 2;
    bool flag4 = flag3;
    if (flag4)
      throw new DecodeException("Unexpected alert size.");
    byte d = reader.ReadByte();
    AlertDescription3 description = (AlertDescription3)reader.ReadByte();
    // Alerts that are read are always marked Remote, the remote source.
    return new Alert((AlertLevel2)d, description, EndpointRole.Remote);
  }
}
