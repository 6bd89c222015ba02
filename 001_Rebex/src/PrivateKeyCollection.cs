/*
 * Holds the server's SSH host private keys, at most one per host key algorithm value, keyed by the
 * value GetHostKeyAlgorithm derives from each key. Add rejects algorithms it does not list, and
 * for elliptic-curve and ED25519 keys asks CryptoProvider whether the algorithm is available,
 * before it checks any collection state. Once IsReadOnly is set, Add, Remove and Clear throw,
 * while Contains, Count, CopyTo and enumeration keep working.
 */
using Rebex.Net;
using System;
using System.Collections;
using System.Collections.Generic;
using Certificates = Rebex.Security.Certificates;
using Security = Rebex.Security.Cryptography;

internal class PrivateKeyCollection : ICollection<SshPrivateKey>
{
	/// <summary>
	/// Keys are the derived algorithm, so a plain RSA key (RSA) and an RSA certificate key (RSA |
	/// Certificate) are separate entries and can coexist, while a second plain RSA key is rejected
	/// as a duplicate.
	/// </summary>
	private readonly Dictionary<SshHostKeyAlgorithm, SshPrivateKey> keys;
	private bool isReadOnly;

	internal PrivateKeyCollection()
	{
		this.keys = new Dictionary<SshHostKeyAlgorithm, SshPrivateKey>();
	}

	/// <summary>
	/// Checks run in order: algorithm support, read-only, duplicate algorithm, then the
	/// certificate's private key. An unsupported key therefore throws ArgumentException or
	/// NotSupportedException even while the collection is read-only.
	/// </summary>
	public void Add(SshPrivateKey sshPrivateKey)
	{
		if (sshPrivateKey == null)
		{
			throw new ArgumentNullException("sshPrivateKey");
		}
		SshHostKeyAlgorithm sshHostKeyAlgorithm = PrivateKeyCollection.GetHostKeyAlgorithm(sshPrivateKey);
		Certificates::Certificate certificate = null;
		switch (sshHostKeyAlgorithm)
		{
		case SshHostKeyAlgorithm.RSA:
		case SshHostKeyAlgorithm.DSS:
			break;
		// Only certificate-backed keys keep a certificate reference, which the private-key check
		// below depends on.
		case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate:
		case SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate:
			certificate = sshPrivateKey.Certificate;
			break;
		// GetHostKeyAlgorithm yields bare Certificate for a certificate whose key is neither RSA
		// nor DSA.
		case SshHostKeyAlgorithm.Certificate:
			throw new ArgumentException("Unsupported certificate type.");
		case SshHostKeyAlgorithm.ECDsaNistP256:
			// Throws NotSupportedException when the crypto provider cannot handle this curve, so
			// the key never enters the collection.
			if (!CryptoProvider.IsAlgorithmSupported(Security::AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0))
			{
				throw new NotSupportedException("NIST P-256 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ECDsaNistP384:
			if (!CryptoProvider.IsAlgorithmSupported(Security::AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0))
			{
				throw new NotSupportedException("NIST P-384 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ECDsaNistP521:
			if (!CryptoProvider.IsAlgorithmSupported(Security::AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0))
			{
				throw new NotSupportedException("NIST P-521 ECDSA keys are not supported on this platform.");
			}
			break;
		case SshHostKeyAlgorithm.ED25519:
			if (!CryptoProvider.IsAlgorithmSupported(Security::AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0))
			{
				throw new NotSupportedException("ED25519 keys are only supported with a plugin.");
			}
			break;
		// Any other derived value, including flag combinations not listed above, is rejected.
		default:
			throw new ArgumentException("Only RSA keys, DSS keys and certificates are supported.");
		}
		if (this.isReadOnly) throw new InvalidOperationException("Collection is read-only while the server is running.");
		if (this.keys.ContainsKey(sshHostKeyAlgorithm))
		{
			throw new InvalidOperationException(StringFormatter.Format("Already contains a {0} key.", new object[] { sshHostKeyAlgorithm }));
		}
		if (certificate != null && !certificate.HasPrivateKey())
		{
			throw new InvalidOperationException("Unable to acquire the private key associated with the certificate.");
		}
		this.keys.Add(sshHostKeyAlgorithm, sshPrivateKey);
	}

	/// <summary>
	/// Removes only the exact instance stored under the key's algorithm. An equal but distinct
	/// object, or a key whose algorithm has no entry, returns false and leaves the collection
	/// unchanged.
	/// </summary>
	public bool Remove(SshPrivateKey sshPrivateKey)
	{
		if (sshPrivateKey == null)
		{
			throw new ArgumentNullException("sshPrivateKey");
		}
		if (this.isReadOnly) throw new InvalidOperationException("Collection is read-only while the server is running.");
		SshHostKeyAlgorithm key = PrivateKeyCollection.GetHostKeyAlgorithm(sshPrivateKey);

		SshPrivateKey sshPrivateKey2;
		if (this.keys.TryGetValue(key, out sshPrivateKey2))
		{
			if (object.ReferenceEquals(sshPrivateKey, sshPrivateKey2))
			{
				return this.keys.Remove(key);
			}
		}
		return false;
	}

	/// <summary>
	/// The certificate's key algorithm takes precedence over key.KeyAlgorithm. For example, a key
	/// that carries an RSA certificate maps to RSA | Certificate whatever its own KeyAlgorithm
	/// says.
	/// </summary>
	private static SshHostKeyAlgorithm GetHostKeyAlgorithm(SshPrivateKey key)
	{
		Certificates::Certificate certificate = key.Certificate;
		if (certificate == null)
		{
			return key.KeyAlgorithm;
		}
		Certificates::KeyAlgorithm keyAlgorithm = certificate.KeyAlgorithm;
		if (keyAlgorithm == Certificates::KeyAlgorithm.RSA)
		{
			return SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate;
		}
		if (keyAlgorithm == Certificates::KeyAlgorithm.DSA)
		{
			return SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate;
		}
		return SshHostKeyAlgorithm.Certificate;
	}

	public void Clear()
	{
		if (this.isReadOnly) throw new InvalidOperationException("Collection is read-only while the server is running.");
		this.keys.Clear();
	}

	/// <summary>
	/// Unlike Remove, this uses the default equality of ContainsValue rather than reference
	/// identity.
	/// </summary>
	public bool Contains(SshPrivateKey sshPrivateKey)
	{
		if (sshPrivateKey == null)
		{
			throw new ArgumentNullException("sshPrivateKey");
		}
		return this.keys.ContainsValue(sshPrivateKey);
	}

	void ICollection<SshPrivateKey>.CopyTo(SshPrivateKey[] array, int index)
	{
		this.keys.Values.CopyTo(array, index);
	}

	public int Count
	{
		get
		{
			return this.keys.Count;
		}
	}

	public bool IsReadOnly
	{
		get
		{
			return this.isReadOnly;
		}
		internal set
		{
			this.isReadOnly = value;
		}
	}

	/// <summary>
	/// Yields values in dictionary order, which is not guaranteed to match the order of Add calls.
	/// </summary>
	public IEnumerator<SshPrivateKey> GetEnumerator()
	{
		return this.keys.Values.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator();
	}
}
