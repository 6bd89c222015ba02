using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Computes the server's Finished verify data and checks the client's (RFC 8446 section 4.4.4).
/// </summary>
internal interface KeyManager : IDisposable
{
	Segment<byte> DeriveTrafficKey(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId algorithm);

	bool VerifyClientFinished(Secret clientHandshakeTrafficSecret, TranscriptHash transcriptHash, Segment<byte> clientVerifyData, HashingAlgorithmId algorithm);
}
