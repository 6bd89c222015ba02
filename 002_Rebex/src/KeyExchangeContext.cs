/*
 * Handles ephemeral key exchange. KeyExchangeFactory generates a KeyAgreement for a named group
 * and wraps its exported public key in an EncodedPublicKey, which a KeyExchangeContext pairs with
 * the group id. Disposal cascades from the context to the encoded key, and from there to the
 * KeyAgreement when one is held. Each Dispose is guarded by a flag, so repeated calls do nothing.
 */
using System;
using Rebex.Security.Cryptography;

internal class KeyExchangeContext
	: IDisposable
{
	private readonly EncodedPublicKey m_impl;
	private readonly ExtensionKind    m_kexId;
	private          bool             _disposed;

	public KeyExchangeContext(EncodedPublicKey p_key, ExtensionKind p_kexId)
	{
		m_impl = p_key;
		m_kexId = p_kexId;
		_disposed = false;
	}

	public EncodedPublicKey Key
	{
		get
		{
			EnsureNotDisposed();
			return m_impl;
		}
	}

	public ExtensionKind Group
	{
		get
		{
			EnsureNotDisposed();
			return m_kexId;
		}
	}

	/// <summary>
	/// Unlike Key and Group, these pass-throughs skip the context's own disposal check. After
	/// disposal, Parameters and PublicKey still throw from EncodedPublicKey, but Algorithm keeps
	/// answering.
	/// </summary>
	public AsymmetricKeyAlgorithmId Algorithm
	{
		get { return m_impl.Algorithm; }
	}

	public Optional<KeyAgreement> Parameters
	{
		get { return m_impl.Parameters; }
	}

	public DataBuffer<byte> PublicKey
	{
		get { return m_impl.PublicKey; }
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			Key.Dispose();
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		// The flag is set only after Dispose(true) because Dispose(true) reads Key, and Key's
		// guard would throw if the flag were already set.
		Dispose(true);
		_disposed = true;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (!_disposed)
			return;

		ExceptionHelper.ThrowDisposed(typeof(KeyExchangeContext));
	}
}

internal class EncodedPublicKey
	: IDisposable
{
	private readonly Optional<KeyAgreement>           m_parameters;
	private readonly AsymmetricKeyAlgorithmId         m_keyId;
	private readonly DataBuffer<byte>                 m_publicKey;
	private          bool                             _disposed;

	public EncodedPublicKey(AsymmetricKeyAlgorithmId p_keyId, Optional<KeyAgreement> p_parameters, DataBuffer<byte> p_publicKey)
	{
		if (p_publicKey.IsNull)
			throw new ArgumentNullException("publicKey");

		m_keyId = p_keyId;
		// A null Optional becomes None, so the Match in Dispose always has a value to work on.
		m_parameters = p_parameters == null ? Optional<KeyAgreement>.None : p_parameters;
		m_publicKey = p_publicKey;
		_disposed = false;
	}

	public AsymmetricKeyAlgorithmId Algorithm
	{
		get { return m_keyId; }
	}

	public Optional<KeyAgreement> Parameters
	{
		get
		{
			EnsureNotDisposed();
			return m_parameters;
		}
	}

	public DataBuffer<byte> PublicKey
	{
		get
		{
			EnsureNotDisposed();
			return m_publicKey;
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			Parameters.Match(p => p.Dispose(), () => { });
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		// As in KeyExchangeContext, the flag is set after Dispose(true) so that its read of
		// Parameters passes the guard.
		Dispose(true);
		_disposed = true;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (!_disposed)
			return;

		ExceptionHelper.ThrowDisposed(typeof(EncodedPublicKey));
	}
}

internal class KeyExchangeFactory
	: KeyExchangeFactoryBase, IDisposable
{
	private bool _disposed;

	public KeyExchangeFactory()
	{
		_disposed = false;
	}

	public KeyExchangeContext CreateKeyExchange(ExtensionKind p_kexId)
	{
		ThrowIfDisposed();

		var spec = p_kexId.GetGroupInfo();

		var key = new KeyAgreement();

		var algorithm = spec.Algorithm;

		// Groups marked UsesSymmetricKey are generated on a curve that the target state supports.
		// All other groups are generated from the descriptor's algorithm and its Password cast to
		// a string.
		if (spec.UsesSymmetricKey)
		{
			if (TargetState.IsSupportedCurve(p_kexId))
			{
				key.GenerateCurve(TargetState.GetCurve(p_kexId));
			}
			else
			{
				throw new TlsErrorException("Unsupported group.");
			}
		}
		else
		{
			key.Generate(algorithm, (string)spec.Password);
		}

		// ECC keys are wrapped with no parameters, while other keys keep their KeyAgreement so
		// that disposal reaches it.
		return new KeyExchangeContext(new EncodedPublicKey(key.Algorithm, key.IsEccKey ? Optional<KeyAgreement>.None : (Optional<KeyAgreement>)key, (DataBuffer<byte>)key.ExportPublicKey()), p_kexId);
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		DisposeManaged(true);
		_disposed = true;
	}

	protected void DisposeManaged(bool disposing)
	{
	}

	protected virtual void ThrowIfDisposed()
	{
		if (!_disposed)
			return;

		ExceptionHelper.ThrowDisposed(GetType());
	}
}
