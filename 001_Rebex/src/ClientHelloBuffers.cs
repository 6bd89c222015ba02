/*
 * Holds a required client hello byte segment and a second segment, both set only by the
 * constructor, and exposes two static segments read from Tls13Constants.
 */
using System;

internal class ClientHelloBuffers
{
	private Segment<byte> _clientHelloRawData;
	private Segment<byte> _secondaryData;

	public ClientHelloBuffers(Segment<byte> clientHelloRawData, Segment<byte> secondaryData)
	{
		// Only the raw data must be non-empty; the secondary segment is stored as given, even when
		// empty.
		if (clientHelloRawData.IsEmpty) throw new ArgumentNullException(nameof(clientHelloRawData));

		ClientHelloRawData = clientHelloRawData;
		SecondaryData = secondaryData;
	}

	public Segment<byte> ClientHelloRawData
	{
		get => _clientHelloRawData;
		private set => _clientHelloRawData = value;
	}

	public Segment<byte> SecondaryData
	{
		get => _secondaryData;
		private set => _secondaryData = value;
	}

	public static Segment<byte> SharedBuffer => Tls13Constants.DowngradeMarkerTls13;
	public static Segment<byte> SharedBufferAlt => Tls13Constants.DowngradeMarkerTls12;
}
