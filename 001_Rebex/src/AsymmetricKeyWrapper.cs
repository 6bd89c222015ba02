using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// A private key held by a platform key store under CspParameters: what it signs and decrypts,
/// and the unmanaged handles it releases once, on Dispose or finalization.
/// </summary>
internal abstract class AsymmetricKeyWrapper : IDisposable
{
	private readonly Func<CspParameters> getCspParameters;
	private bool disposed;

	protected AsymmetricKeyWrapper(Func<CspParameters> getCspParameters)
	{
		this.getCspParameters = getCspParameters;
	}

	~AsymmetricKeyWrapper()
	{
		Dispose(false);
	}

	public CspParameters GetCspParameters()
	{
		ThrowIfDisposed();
		return getCspParameters == null ? null : getCspParameters();
	}

	public abstract bool SupportsSignatureHash(SignaturePadding padding);

	public abstract byte[] SignHash(byte[] hash, SignaturePadding padding);

	public abstract bool SupportsPadding(VerificationRequest request);

	public abstract byte[] DecryptData(byte[] content, VerificationRequest request);

	public abstract PrivateKeyInfo ExportPrivateKey(bool exportParameters);

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected abstract void ReleaseUnmanaged();

	protected void ThrowIfDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().FullName);
	}

	private void Dispose(bool disposing)
	{
		if (disposed)
			return;

		disposed = true;
		ReleaseUnmanaged();
	}
}
