/*
 * Derives traffic keys and expanded secrets from a base secret and a transcript hash, and checks
 * Finished verify data against the same derivation. Each public method checks the disposed flag,
 * rejects an invalid or empty secret and an empty transcript hash, and then calls DeriveKey.
 * DeriveKey hands the injected Clock deriver and hash service provider to
 * HashKeyDerivation.DeriveSecret. So DeriveTrafficKey and DeriveExpandedSecret return the same
 * bytes for the same inputs, and the two Verify methods compare received bytes with that derived
 * value.
 */
using System;
using System.Runtime.CompilerServices;
using Rebex.Security.Cryptography;

internal class KeyScheduleDeriver : KeyManager, IDisposable, IKeySchedule
{
	private readonly Clock deriver;
	private readonly IHashServiceProvider hashServiceProvider;
	private bool disposed;

	/// <summary>
	/// Both dependencies are required and are kept for the instance's lifetime; DeriveKey uses them
	/// on every call.
	/// </summary>
	public KeyScheduleDeriver(Clock deriver, IHashServiceProvider hashServiceProvider)
	{
		if (deriver == null)
		{
			throw new ArgumentNullException("deriver");
		}

		if (hashServiceProvider == null)
		{
			throw new ArgumentNullException("hashServiceProvider");
		}

		this.deriver = deriver;
		this.hashServiceProvider = hashServiceProvider;
	}

	public Segment<byte> DeriveTrafficKey(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
	{
		ThrowIfDisposed();
		// A secret marked invalid and a valid but empty secret are both rejected with the same
		// ArgumentException.
		if (!baseKey.IsValid || baseKey.Bytes.IsEmpty)
		{
			throw new ArgumentException("baseKey");
		}

		if (transcriptHash.HashBytes.IsEmpty)
		{
			throw new ArgumentException("transcriptHash");
		}

		return DeriveKey(baseKey, transcriptHash, algorithm);
	}

	public bool VerifyClientFinished(Secret clientHandshakeTrafficSecret, TranscriptHash transcriptHash, Segment<byte> clientVerifyData, HashingAlgorithmId algorithm)
	{
		ThrowIfDisposed();
		if (!clientHandshakeTrafficSecret.IsValid || clientHandshakeTrafficSecret.Bytes.IsEmpty)
		{
			throw new ArgumentException("clientHandshakeTrafficSecret");
		}

		if (transcriptHash.HashBytes.IsEmpty)
		{
			throw new ArgumentException("transcriptHash");
		}

		// Empty verify data throws instead of returning false, so malformed input surfaces as an
		// error rather than as a mismatch.
		if (clientVerifyData.IsEmpty)
		{
			throw new ArgumentException("clientVerifyData");
		}

		// The expected value comes from the client handshake traffic secret and the current
		// transcript. If it is 32 bytes, received data of 31 or 33 bytes returns false before any
		// byte is compared.
		Segment<byte> expected = DeriveKey(clientHandshakeTrafficSecret, transcriptHash, algorithm);
		// The received data must have exactly expected.Count bytes, all of which must match.
		return clientVerifyData.Count == expected.Count && ArrayCopier.AreEqual(expected.ToArray(), 0, clientVerifyData.ToArray(), 0, expected.Count);
	}

	public Segment<byte> DeriveExpandedSecret(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
	{
		ThrowIfDisposed();
		if (!baseKey.IsValid || baseKey.Bytes.IsEmpty)
		{
			throw new ArgumentException("baseKey");
		}

		if (transcriptHash.HashBytes.IsEmpty)
		{
			throw new ArgumentException("transcriptHash");
		}

		return DeriveKey(baseKey, transcriptHash, algorithm);
	}

	public bool VerifyServerFinished(Secret baseKey, TranscriptHash transcriptHash, Segment<byte> serverVerifyData, HashingAlgorithmId algorithm)
	{
		ThrowIfDisposed();
		if (!baseKey.IsValid || baseKey.Bytes.IsEmpty)
		{
			throw new ArgumentException("baseKey");
		}

		if (transcriptHash.HashBytes.IsEmpty)
		{
			throw new ArgumentException("transcriptHash");
		}

		if (serverVerifyData.IsEmpty)
		{
			throw new ArgumentException("serverVerifyData");
		}

		// Uses the same derivation as the client check, so swapping which secret a caller passes
		// changes the expected value.
		Segment<byte> expected = DeriveKey(baseKey, transcriptHash, algorithm);
		// Same exact-length comparison as the client check, here against the server's verify
		// data.
		return serverVerifyData.Count == expected.Count && ArrayCopier.AreEqual(expected.ToArray(), 0, serverVerifyData.ToArray(), 0, expected.Count);
	}

	public void Dispose()
	{
		if (disposed)
		{
			return;
		}

		disposed = true;
	}

	protected virtual void ThrowIfDisposed()
	{
		if (disposed)
		{
			ThrowHelper.ThrowObjectDisposed(GetType());
		}
	}

	protected void ReleaseHandles(bool disposing)
	{
	}

	/// <summary>
	/// All four public methods share this, so a change here alters both derived keys and the values
	/// the Finished checks expect.
	/// </summary>
	private Segment<byte> DeriveKey(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm) => HashKeyDerivation.DeriveSecret(hashServiceProvider, deriver, secret, transcriptHash, algorithm);
}
