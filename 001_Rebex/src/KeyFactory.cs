/*
 * Turns parameter bundles into derived keys. CreateEncryptor and CreateAeadEncryptor forward
 * CipherParameters3 fields to SecretDerivation, and CreateKeyDeriver runs Hkdf.Extract with a
 * keyed-hash callback built from ExpandParameters. Every entry point checks the disposed flag
 * first, and Dispose only sets that flag.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Rebex.Security;
using Rebex.Security.Cryptography;

internal class KeyFactory : Clock, IDisposable
{
	private bool disposed;

	public KeyFactory() => disposed = false;

	public Secret CreateEncryptor(CipherParameters3 parameters)
	{
		ThrowIfDisposed();
		return SecretDerivation.DeriveSecret(parameters.Key, parameters.Nonce, parameters.Material, parameters.Hash);
	}

	public Secret CreateAeadEncryptor(CipherParameters3 parameters)
	{
		ThrowIfDisposed();
		return SecretDerivation.DeriveSecretCore(parameters.Key, parameters.Nonce, parameters.Header, parameters.Length, parameters.Hash);
	}

	public PseudoRandomKey CreateKeyDeriver(ExpandParameters parameters)
	{
		ThrowIfDisposed();
		return Hkdf.Extract(parameters.Algorithm, parameters.Salt, (int)parameters.Info, new Func<Segment<byte>, Segment<byte>, Segment<byte>>((key, data) => {
			// Each callback invocation sets the encoding and key on the same Digest object that
			// the parameters hold. That object's state afterwards reflects the last call.
			HashProvider digest = parameters.Digest;
			digest.Encoding = SignatureEncoding.Asn1;
			digest.SetKey(key.ToArray());
			return digest.ComputeHash(data.ToArray());
		}));
	}

	public void Dispose()
	{
		// A repeated Dispose returns at once.
		if (disposed)
		{
			return;
		}

		disposed = true;
	}

	protected void ReleaseUnmanaged(bool disposing)
	{
	}

	protected virtual void ThrowIfDisposed()
	{
		if (disposed)
		{
			ThrowHelper.ThrowObjectDisposed(GetType());
		}
	}
}
