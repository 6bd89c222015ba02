using System;

/// <summary>
/// Represents a TLS 1.3 cipher suite identified by its name.
/// </summary>
public sealed class CipherSuite : IComparable, IEquatable<CipherSuite>
{
	private string _name;

	/// <summary>
	/// These literals are upper case so they can match the upper-cased Name in the case-sensitive
	/// switch in GetTlsCipher.
	/// </summary>
	internal const string TlsAes128GcmSha256Name = "TLS_AES_128_GCM_SHA256";
	internal const string TlsAes256GcmSha384Name = "TLS_AES_256_GCM_SHA384";
	internal const string TlsChaCha20Poly1305Sha256Name = "TLS_CHACHA20_POLY1305_SHA256";

	private static readonly CipherSuite _aes128GcmSuite;
	private static readonly CipherSuite _aes256GcmSuite;
	private static readonly CipherSuite _chaCha20Suite;

	/// <summary>
	/// Initializes a new instance with the specified cipher suite name.
	/// </summary>
	/// <param name="name">Cipher suite name.</param>
	public CipherSuite(string name)
	{
		if (name == null) throw new ArgumentNullException("name");
		if (StringFormatter.ejp(name)) throw new ArgumentException("String cannot have zero length.", "name");

		// Names are stored upper-cased with the invariant culture. For example,
		// "tls_aes_128_gcm_sha256" becomes "TLS_AES_128_GCM_SHA256" whatever the caller's culture
		// or casing.
		this.Name = name.ToUpperInvariant();
	}

	/// <summary>
	/// Gets the upper-case cipher suite name.
	/// </summary>
	public string Name
	{
		get => _name;
		private set => _name = value;
	}

	/// <summary>
	/// Gets the TLS 1.3 cipher suite code matching this name, if any.
	/// </summary>
	internal Optional<Tls13CipherSuite> GetTlsCipher()
	{
		// The switch is case-sensitive. It matches any input casing only because the constructor
		// upper-cased Name. Other names fall to the default branch instead of throwing.
		switch (this.Name)
		{
			case TlsAes128GcmSha256Name:
				return Tls13CipherSuite.Aes128GcmSha256;
			case TlsAes256GcmSha384Name:
				return Tls13CipherSuite.Aes256GcmSha384;
			case TlsChaCha20Poly1305Sha256Name:
				return Tls13CipherSuite.ChaCha20Poly1305Sha256;
			default:
				return Optional<Tls13CipherSuite>.nen;
		}
	}

	/// <summary>
	/// Hashing the upper-cased Name stays consistent with Equals, which ignores case.
	/// </summary>
	public override int GetHashCode() => this.Name.GetHashCode();

	public override string ToString() => this.Name;

	public int CompareTo(object obj)
	{
		CipherSuite other = obj as CipherSuite;
		// A null argument or one that is not a CipherSuite sorts before this instance.
		if ((object)other == null) return 1;

		// Compares the stored upper-case names ordinally, without regard to culture.
		return string.Compare(this.Name, other.Name, StringComparison.Ordinal);
	}

	public bool Equals(CipherSuite other)
	{
		if ((object)other == null) return false;
		if ((object)this == (object)other) return true;

		return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
	}

	public override bool Equals(object obj)
	{
		if (obj == null) return false;
		if ((object)this == obj) return true;
		if (!(obj is CipherSuite)) return false;

		return Equals((CipherSuite)obj);
	}

	public static bool operator ==(CipherSuite left, CipherSuite right) => object.Equals(left, right);

	public static bool operator !=(CipherSuite left, CipherSuite right) => !object.Equals(left, right);

	/// <summary>
	/// TLS_AES_128_GCM_SHA256 cipher suite.
	/// </summary>
	public static CipherSuite Aes128GcmSuite => _aes128GcmSuite;

	/// <summary>
	/// TLS_AES_256_GCM_SHA384 cipher suite.
	/// </summary>
	public static CipherSuite Aes256GcmSuite => _aes256GcmSuite;

	/// <summary>
	/// TLS_CHACHA20_POLY1305_SHA256 cipher suite.
	/// </summary>
	public static CipherSuite ChaCha20Suite => _chaCha20Suite;

	static CipherSuite()
	{
		_aes128GcmSuite = new CipherSuite(TlsAes128GcmSha256Name);
		_aes256GcmSuite = new CipherSuite(TlsAes256GcmSha384Name);
		_chaCha20Suite = new CipherSuite(TlsChaCha20Poly1305Sha256Name);
	}
}
