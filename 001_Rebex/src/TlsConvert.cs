/*
 * Chooses a protocol version for a send request: Tls10 for client-side early data, otherwise
 * Tls12.
 */
using System;

internal
	static
	class TlsConvert
{
	public static
		ProtocolVersion
		CheckSendDataRequest(
			this SendRequest sendDataRequest,
			ChannelSettings settings)
	{
		if (sendDataRequest == null)
			throw new ArgumentNullException("sendDataRequest");

		if
			(sendDataRequest.Request.IsEarlyData &&
			 settings.Side == AlertLevel.Client)
		{
			return ProtocolVersion.Tls10;
		}

		return ProtocolVersion.Tls12;
	}
}
