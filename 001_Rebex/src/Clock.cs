using System;

/// <summary>
/// Derives the TLS 1.3 key schedule values (RFC 8446 section 7.1): HKDF-Extract of a salt and keying
/// material, Derive-Secret over a transcript hash and HKDF-Expand-Label to a given length.
/// </summary>
internal interface Clock : IDisposable
{
	Secret CreateEncryptor(CipherParameters3 parameters);

	Secret CreateAeadEncryptor(CipherParameters3 parameters);

	PseudoRandomKey CreateKeyDeriver(ExpandParameters parameters);

	/// <summary>
	/// Derive-Secret(secret, label, transcript hash).
	/// </summary>
	Secret DeriveSecret(CipherParameters3 parameters) => CreateEncryptor(parameters);

	/// <summary>
	/// HKDF-Expand-Label(secret, label, context, length).
	/// </summary>
	Secret ExpandLabel(CipherParameters3 parameters) => CreateAeadEncryptor(parameters);

	Secret DeriveKey(CipherParameters3 parameters) => CreateAeadEncryptor(parameters);

	Secret Derive(CipherParameters3 parameters) => CreateAeadEncryptor(parameters);

	PseudoRandomKey Extract(ExpandParameters parameters) => CreateKeyDeriver(parameters);
}
