using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Computes the PSK binder of an offered ticket over the truncated ClientHello transcript
/// (RFC 8446 section 4.2.11.2).
/// </summary>
internal interface BinderCalculator : IDisposable
{
	BinderResult ComputeBinder(Secret baseKey, Segment<byte> transcriptRawData, HashingAlgorithmId hashingAlgorithm);
}
