// This file contains internal structures used by SSL/TLS implementation.

#region using

using System;

#endregion

/// <summary>
/// Picks the protocol variant for an outgoing send; a null request throws before any field is read.
/// </summary>
internal static class SendRequestValidation
{
	public static ProtocolVersion ValidateSendRequest(this SendOperation sendDataRequest, ConnectionOptions options)
	{
		if (sendDataRequest == null)
		{
			throw new ArgumentNullException(nameof(sendDataRequest));
		}

		// Only a closing send from the Header role gets Tls10; every other request gets
		// Tls12.
		if (sendDataRequest.DataInfo.IsClosing && options.EndPointRole == ReadPhase.Header)
		{
			return ProtocolVersion.Tls10;
		}

		return ProtocolVersion.Tls12;
	}
}
