using System;

/// <summary>
/// The shared secret of a key agreement, kept where it was agreed (a native secret handle), from
/// which DeriveKey draws key material under the given key derivation function. Dispose releases
/// what the secret holds.
/// </summary>
internal abstract class KeyDerivationBase : IDisposable
{
	public abstract byte[] DeriveKey(KeyDerivationParameters kdf);

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	internal virtual void Dispose(bool disposing)
	{
	}
}
