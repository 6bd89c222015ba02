/*
 * Holds server host keys, at most one per algorithm, keyed by the algorithm derived from the key
 * or its certificate. Add first checks that the algorithm is supported here, then runs the
 * read-only, duplicate and certificate private-key checks in that order. Every mutator throws once
 * IsReadOnly is set. Enumeration and CopyTo expose the stored keys themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Rebex;
using Rebex.Net;

class PrivateKeyCollection : ICollection<SshPrivateKey>
{
	/// <summary>
	/// The key is the value from GetKeyAlgorithm, so a plain RSA key and an RSA certificate key
	/// occupy separate slots.
	/// </summary>
	readonly Dictionary<SshHostKeyAlgorithm, SshPrivateKey> keys;

	bool isReadOnly;

	/// <summary>
	/// Only internal code can set this; while it is true, Add, Remove and Clear throw.
	/// </summary>
	public bool IsReadOnly { get => isReadOnly; internal set => isReadOnly = value; }

	internal PrivateKeyCollection() => this.keys = new Dictionary<SshHostKeyAlgorithm, SshPrivateKey>();

	public void Add(SshPrivateKey sshPrivateKey)
	{
		if (sshPrivateKey == null)
			throw new ArgumentNullException("sshPrivateKey");

		var algorithm = GetKeyAlgorithm(sshPrivateKey);

		Rebex.Security.Certificates.Certificate certificate = null;

		switch (algorithm)
		{
			case SshHostKeyAlgorithm.RSA:
			case SshHostKeyAlgorithm.DSS:
				break;
			// Certificate keys keep their certificate so its private key can be checked, but only
			// after the read-only and duplicate checks have passed.
			case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate:
			case SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate:
				certificate = sshPrivateKey.Certificate;
				break;
			// Reached when a certificate's key algorithm is neither RSA nor DSA.
			case SshHostKeyAlgorithm.Certificate:
				throw new ArgumentException("Unsupported certificate type.");
			case SshHostKeyAlgorithm.ED25519:
				// Curve keys are accepted only when the mif check for the matching algorithm and
				// identifier succeeds; otherwise NotSupportedException is thrown.
				if (KeyAgreement.mif(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0))
					break;
				throw new NotSupportedException("ED25519 keys are only supported with a plugin.");
			case SshHostKeyAlgorithm.ECDsaNistP256:
				if (KeyAgreement.mif(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0))
					break;
				throw new NotSupportedException("NIST P-256 ECDSA keys are not supported on this platform.");
			case SshHostKeyAlgorithm.ECDsaNistP384:
				if (KeyAgreement.mif(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0))
					break;
				throw new NotSupportedException("NIST P-384 ECDSA keys are not supported on this platform.");
			case SshHostKeyAlgorithm.ECDsaNistP521:
				if (KeyAgreement.mif(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0))
					break;
				throw new NotSupportedException("NIST P-521 ECDSA keys are not supported on this platform.");
			// Combined RSA and DSS flags, with or without a certificate, are rejected, and so is
			// any value not listed.
			case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.DSS:
			case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate:
			default:
				throw new ArgumentException("Only RSA keys, DSS keys and certificates are supported.");
		}

		if (this.IsReadOnly)
			throw new InvalidOperationException("Collection is read-only while the server is running.");

		// A second key of the same algorithm is refused rather than replacing the first, so the
		// old one must be removed first.
		if (this.keys.ContainsKey(algorithm))
			throw new InvalidOperationException(StringFormatter.Format("Already contains a {0} key.", new object[] { algorithm }));

		if (certificate != null)
		{
			// The key is stored only if pry succeeds, so a failed certificate leaves the
			// collection unchanged.
			if (!certificate.pry())
				throw new InvalidOperationException("Unable to acquire the private key associated with the certificate.");
		}

		this.keys.Add(algorithm, sshPrivateKey);
	}

	public bool Remove(SshPrivateKey sshPrivateKey)
	{
		if (sshPrivateKey == null)
			throw new ArgumentNullException("sshPrivateKey");

		if (this.IsReadOnly)
			throw new InvalidOperationException("Collection is read-only while the server is running.");

		var algorithm = GetKeyAlgorithm(sshPrivateKey);

		// Remove succeeds only when the key stored for that algorithm is this very instance; an
		// equal but different object returns false and leaves the entry in place.
		if (!this.keys.TryGetValue(algorithm, out SshPrivateKey stored))
			return false;

		if ((object)sshPrivateKey != (object)stored)
			return false;

		return this.keys.Remove(algorithm);
	}

	static SshHostKeyAlgorithm GetKeyAlgorithm(SshPrivateKey key)
	{
		var certificate = key.Certificate;

		var keyAlgorithm = certificate?.KeyAlgorithm;

		// Without a certificate the key's own algorithm is used. With one, RSA maps to
		// RSA|Certificate, DSA to DSS|Certificate, and anything else to Certificate alone, which
		// Add rejects.
		if (keyAlgorithm == null)
			return key.KeyAlgorithm;

		switch (keyAlgorithm)
		{
			case Rebex.Security.Certificates.KeyAlgorithm.RSA:
				return SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate;
			case Rebex.Security.Certificates.KeyAlgorithm.DSA:
				return SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate;
			default:
				return SshHostKeyAlgorithm.Certificate;
		}
	}

	public void Clear()
	{
		if (this.IsReadOnly)
			throw new InvalidOperationException("Collection is read-only while the server is running.");

		this.keys.Clear();
	}

	public bool Contains(SshPrivateKey sshPrivateKey)
	{
		if (sshPrivateKey == null)
			throw new ArgumentNullException("sshPrivateKey");

		// Searches the stored values with the dictionary's default equality rather than looking up
		// by algorithm.
		return this.keys.ContainsValue(sshPrivateKey);
	}

	void ICollection<SshPrivateKey>.CopyTo(SshPrivateKey[] array, int index) => this.keys.Values.CopyTo(array, index);

	public int Count => this.keys.Count;

	public IEnumerator<SshPrivateKey> GetEnumerator() => this.keys.Values.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
