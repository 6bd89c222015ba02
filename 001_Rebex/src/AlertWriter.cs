/*
 * Encodes an alert as two bytes, level then description, the order AlertReader reads; the alert's
 * source is not written.
 */
using System;

internal class AlertWriter
{
  public virtual void Write(Alert alert, BigEndianWriter rawPacket)
  {
    bool flag = alert == null;
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentNullException("alert");
    bool flag3 = rawPacket == null;
    bool flag4 = flag3;
    if (flag4)
      throw new ArgumentNullException("rawPacket");
    rawPacket.WriteByte((byte)alert.Level);
    rawPacket.WriteByte((byte)alert.Description);
  }
}
