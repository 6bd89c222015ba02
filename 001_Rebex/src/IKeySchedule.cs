using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Computes the client's Finished verify data and checks the server's (RFC 8446 section 4.4.4).
/// </summary>
internal interface IKeySchedule : IDisposable
{
	Segment<byte> DeriveExpandedSecret(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId algorithm);

	bool VerifyServerFinished(Secret baseKey, TranscriptHash transcriptHash, Segment<byte> serverVerifyData, HashingAlgorithmId algorithm);
}
