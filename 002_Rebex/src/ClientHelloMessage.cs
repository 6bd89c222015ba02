using System;

internal class ClientHelloMessage
{
	public ClientHelloMessage(DataBuffer<byte> clientHelloRawData, DataBuffer<byte> rawServerHelloServerCertClientKeyEx)
	{
		// A set dkv flag on the first buffer is treated as a null argument and stops construction;
		// the second buffer is never checked.
		if (clientHelloRawData.dkv)
		{
			throw new ArgumentNullException(nameof(clientHelloRawData));
		}
		ClientHelloRawData = clientHelloRawData;
		AuxiliaryData = rawServerHelloServerCertClientKeyEx;
	}

	public DataBuffer<byte> ClientHelloRawData { get; private set; }

	public DataBuffer<byte> AuxiliaryData { get; private set; }

	/// <summary>
	/// Each read goes back to Tls13Labels, since nothing is cached in this class.
	/// </summary>
	public static DataBuffer<byte> SharedBufferFirst => Tls13Labels.Tls12DowngradeMarker;

	public static DataBuffer<byte> SharedBufferSecond => Tls13Labels.Tls11DowngradeMarker;
}
