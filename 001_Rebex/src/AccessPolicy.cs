using System;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// The algorithm policy of a server: which key exchange, host key, cipher and MAC algorithms it
/// offers, in which order, and the identification string it sends.
/// </summary>
public class AccessPolicy : IPropertyBag
{
	private const string SoftwareVersionOptionName = "SoftwareVersion";
	private const string DefaultSoftwareVersion = "PritemexSftpServer";

	// Algorithms this server implements, in their default order of preference.
	private static readonly string[] SupportedKex = { "curve25519-sha256", "curve25519-sha256@libssh.org", "ecdh-sha2-nistp521", "ecdh-sha2-nistp384", "ecdh-sha2-nistp256", "diffie-hellman-group-exchange-sha256", "diffie-hellman-group16-sha512", "diffie-hellman-group18-sha512", "diffie-hellman-group15-sha512", "diffie-hellman-group17-sha512", "diffie-hellman-group14-sha256", "diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1", "diffie-hellman-group1-sha1" };
	private static readonly string[] SupportedHostKey = { "ssh-ed25519", "ecdsa-sha2-nistp521", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp256", "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa-sha256@ssh.com", "ssh-rsa", "ssh-dss", "x509v3-sign-rsa", "x509v3-sign-dss", "x509v3-ecdsa-sha2-nistp521", "x509v3-ecdsa-sha2-nistp384", "x509v3-ecdsa-sha2-nistp256", "x509v3-rsa2048-sha512", "x509v3-rsa2048-sha256", "x509v3-ssh-rsa" };
	private static readonly string[] SupportedEncryption = { "chacha20-poly1305@openssh.com", "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "aes256-ctr", "aes192-ctr", "aes128-ctr", "aes256-cbc", "aes192-cbc", "aes128-cbc", "twofish256-ctr", "twofish192-ctr", "twofish128-ctr", "twofish256-cbc", "twofish192-cbc", "twofish128-cbc", "twofish-cbc", "3des-ctr", "3des-cbc", "blowfish-ctr", "blowfish-cbc", "arcfour256", "arcfour128", "arcfour" };
	private static readonly string[] SupportedMac = { "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com", "hmac-sha2-256", "hmac-sha2-512", "hmac-sha2-256-96-etm@openssh.com", "hmac-sha2-512-96-etm@openssh.com", "hmac-sha1-etm@openssh.com", "hmac-sha1", "hmac-sha1-96", "hmac-md5", "hmac-md5-96" };

	private string[] kexAlgorithms;
	private string[] hostKeyAlgorithms;
	private string[] encryptionAlgorithms;
	private string[] macAlgorithms;
	private string softwareVersion;

	public AccessPolicy()
	{
		// Every algorithm family and authentication method starts allowed, and the name lists stay
		// null, so each Get*Algorithms offers every implemented name.
		AllowedKex = SshKeyExchangeAlgorithm.Any;
		AllowedHostKey = SshHostKeyAlgorithm.Any;
		AllowedEncryption = SshEncryptionAlgorithm.Any;
		AllowedMac = SshMacAlgorithm.Any;
		AllowedMethods = AuthCapabilities.Any;
		DHMinimalKeySize = 2048;
		CompressionLevel = 6;
	}

	public SshKeyExchangeAlgorithm AllowedKex { get; set; }

	public SshHostKeyAlgorithm AllowedHostKey { get; set; }

	public SshEncryptionAlgorithm AllowedEncryption { get; set; }

	public SshMacAlgorithm AllowedMac { get; set; }

	internal AuthCapabilities AllowedMethods { get; set; }

	// Smallest Diffie-Hellman group (in bits) accepted in a group exchange.
	public int DHMinimalKeySize { get; set; }

	public bool IsCompressionEnabled { get; set; }

	public int CompressionLevel { get; set; }

	public string SoftwareVersion
	{
		get { return softwareVersion; }
		set { softwareVersion = value; }
	}

	// Identification line sent to the client (RFC 4253 4.2), without CR LF.
	public string VersionString
	{
		// A null SoftwareVersion falls back to the default name, so the line always starts with
		// "SSH-2.0-".
		get { return "SSH-2.0-" + (softwareVersion ?? DefaultSoftwareVersion); }
	}

	/// <summary>
	/// This ignores any configured SoftwareVersion and always returns the default line.
	/// </summary>
	public static string GetVersionString()
	{
		return "SSH-2.0-" + DefaultSoftwareVersion;
	}

	object IPropertyBag.GetValue(string name)
	{
		// This is the only option name recognized; any other name throws, even when only reading.
		if (name == SoftwareVersionOptionName)
			return softwareVersion;
		throw new InvalidOperationException("Unsupported option.");
	}

	void IPropertyBag.SetValue(string name, object value)
	{
		// Null is accepted, and then VersionString falls back to the default; a value of any other
		// type throws.
		if (name == SoftwareVersionOptionName && (value == null || value is string))
			softwareVersion = (string)value;
		else
			throw new InvalidOperationException("Unsupported option.");
	}

	/// <summary>
	/// The array itself is kept, not copied, so later edits by the caller change the offer. Null
	/// restores every implemented name, and an empty array offers none.
	/// </summary>
	public void SetKeyExchangeAlgorithms(string[] names) => kexAlgorithms = names;

	public void SetHostKeyAlgorithms(string[] names) => hostKeyAlgorithms = names;

	public void SetEncryptionAlgorithms(string[] names) => encryptionAlgorithms = names;

	public void SetMacAlgorithms(string[] names) => macAlgorithms = names;

	public AccessPolicy Clone()
	{
		// This is a shallow copy, so arrays set through Set*Algorithms are shared with the clone.
		return (AccessPolicy)MemberwiseClone();
	}

	// The configured names this server implements, in the configured order; without a
	// configuration, every implemented name.
	private static List<string> Select(string[] configured, string[] supported)
	{
		var result = new List<string>();
		// Unknown names are dropped, and a duplicate is kept once at its first position:
		// {"aes128-ctr", "foo", "aes128-ctr"} gives {"aes128-ctr"}.
		foreach (string name in configured ?? supported)
		{
			if (Array.IndexOf(supported, name) >= 0 && !result.Contains(name))
				result.Add(name);
		}
		return result;
	}

	/// <summary>The key exchange algorithms the server implements (what a configuration may name).</summary>
	public static string[] GetKexAlgorithms() => (string[])SupportedKex.Clone();

	/// <summary>The host key algorithms the server implements.</summary>
	public static string[] GetHostKeyAlgorithms() => (string[])SupportedHostKey.Clone();

	/// <summary>The encryption algorithms the server implements.</summary>
	public static string[] GetEncryptionAlgorithms() => (string[])SupportedEncryption.Clone();

	/// <summary>The MAC algorithms the server implements.</summary>
	public static string[] GetMacAlgorithms() => (string[])SupportedMac.Clone();

	public string[] GetKexAlgorithms(bool client)
	{
		var result = new List<string>();
		foreach (string name in Select(kexAlgorithms, SupportedKex))
		{
			string curve;
			SshKeyExchangeAlgorithm kex = SshCipher.GetKeyExchangeAlgorithm(name, out _, out _, out _, out curve);
			// A name whose family AllowedKex masks out is not offered.
			if ((AllowedKex & kex) == 0)
				continue;
			// Curves the platform lacks (Curve25519 needs its plugin) are not offered.
			if (curve != null && !CryptoProvider.IsAlgorithmSupported(AsymmetricKeyAlgorithmId.ECDH, curve, 0))
				continue;
			result.Add(name);
		}
		return result.ToArray();
	}

	public string[] GetHostKeyAlgorithms(bool client, SshHostKeyAlgorithm keys, SshHostKeyAlgorithm certifiedKeys)
	{
		var result = new List<string>();
		foreach (string name in Select(hostKeyAlgorithms, SupportedHostKey))
		{
			SshHostKeyAlgorithm algorithm = SshCipher.GetHostKeyAlgorithm(name);
			// The Certificate flag is split off so the family test matches plain and certified
			// names alike. Certified names are then checked against certifiedKeys, the rest
			// against keys.
			bool certificate = (algorithm & SshHostKeyAlgorithm.Certificate) != 0;
			algorithm &= ~SshHostKeyAlgorithm.Certificate;
			// Offered only for a key of that kind that the server holds.
			if ((AllowedHostKey & algorithm) == 0)
				continue;
			if (((certificate ? certifiedKeys : keys) & algorithm) == 0)
				continue;
			result.Add(name);
		}
		return result.ToArray();
	}

	public string[] GetEncryptionAlgorithms(string kex)
	{
		var result = new List<string>();
		foreach (string name in Select(encryptionAlgorithms, SupportedEncryption))
		{
			// The family is read from the name, and anything not matched here, such as aes256-ctr,
			// counts as AES.
			SshEncryptionAlgorithm family = name.StartsWith("chacha20", StringComparison.Ordinal) ? SshEncryptionAlgorithm.ChaCha20Poly1305 : name.EndsWith("-gcm@openssh.com", StringComparison.Ordinal) ? SshEncryptionAlgorithm.AESGCM
				: name.StartsWith("3des", StringComparison.Ordinal) ? SshEncryptionAlgorithm.TripleDES : name.StartsWith("twofish", StringComparison.Ordinal) ? SshEncryptionAlgorithm.Twofish
				: name.StartsWith("blowfish", StringComparison.Ordinal) ? SshEncryptionAlgorithm.Blowfish : name.StartsWith("arcfour", StringComparison.Ordinal) ? SshEncryptionAlgorithm.RC4 : SshEncryptionAlgorithm.AES;
			if ((AllowedEncryption & family) != 0)
				result.Add(name);
		}
		return result.ToArray();
	}

	public string[] GetMacAlgorithms(string cipher)
	{
		var result = new List<string>();
		foreach (string name in Select(macAlgorithms, SupportedMac))
		{
			// Every hmac-sha2-256 form, including the -96 and -etm ones, falls through to SHA256.
			SshMacAlgorithm family = name.StartsWith("hmac-md5", StringComparison.Ordinal) ? SshMacAlgorithm.MD5 : name.StartsWith("hmac-sha1", StringComparison.Ordinal) ? SshMacAlgorithm.SHA1 : name.StartsWith("hmac-sha2-512", StringComparison.Ordinal) ? SshMacAlgorithm.SHA512 : SshMacAlgorithm.SHA256;
			if ((AllowedMac & family) != 0)
				result.Add(name);
		}
		return result.ToArray();
	}
}
