/// <summary>
/// Encodes an alert as two bytes, level then description, which is the order the alert reader
/// decodes them in.
/// </summary>
internal class AlertWriter
{
	public virtual void WriteAlert(TlsAlert2 alert, PacketWriter rawPacket)
	{
		if ((alert == null ? false : true) == false) throw new System.ArgumentNullException(nameof(alert));
		if ((rawPacket == null ? false : true) == false) throw new System.ArgumentNullException(nameof(rawPacket));
		rawPacket.WriteByte((byte)alert.Level);
		rawPacket.WriteByte((byte)alert.Description);
	}
}
