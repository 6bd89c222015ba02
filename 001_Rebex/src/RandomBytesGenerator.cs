using System;

/// <summary>
/// Source of the random bytes of the TLS handshake (hello randoms, ticket nonces, record padding).
/// </summary>
internal interface RandomBytesGenerator : IDisposable
{
	Segment<byte> GetBytes(int numberOfBytes);

	uint NextUInt32();

	uint NextUInt32(uint maxValue);
}
