/// <summary>
/// Decodes a two-byte alert, level byte then description byte, into an alert marked remote; any
/// other length raises a decode error.
/// </summary>
internal class AlertReader
{
	public virtual TlsAlert2 ReadAlert(IBufferedReader reader)
	{
		if ((reader == null ? false : true) == false) throw new System.ArgumentNullException("bigEndianReader");
		if (reader.Length != 2)
		{
			throw new TlsDecodeErrorException("Unexpected alert size.");
		}

		byte level = reader.ReadByte();
		var description = (AlertDescription3)reader.ReadByte();

		return new TlsAlert2((AlertLevel)level, description, Endpoint.Remote);
	}
}
