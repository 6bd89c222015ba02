internal partial class TlsDataFlowChannel
{
	/// <summary>
	/// The record of an alert (RFC 8446 section 6: its level, then its description), carrying the
	/// alert itself for the log.
	/// </summary>
	private static RecordPayload CreateAlertRecord(Optional<Alert> alert)
	{
		Alert value = alert.GetValue();
		var bytes = new byte[] { (byte)value.Level, (byte)value.Description };
		return new RecordPayload((Segment<byte>)bytes, ContentType.Alert, value);
	}
}
