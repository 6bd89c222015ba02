using System;

/// <summary>
/// Protection of the records of one direction with an AEAD cipher (RFC 5246 section 6.2.3.3,
/// RFC 5288): each state supports the operations of its own kind and refuses the others.
/// </summary>
internal abstract class CipherStateBase
{
	/// <summary>
	/// Encrypts the record (5-byte header, then the plaintext up to length) in place and returns
	/// the end offset of the protected record.
	/// </summary>
	public virtual int EncryptAeadRecord(byte[] buffer, int length) => throw new NotSupportedException();

	/// <summary>
	/// Decrypts and authenticates the record in place and returns the end offset of the plaintext.
	/// </summary>
	public virtual int DecryptAeadRecord(byte[] buffer, int length) => throw new NotSupportedException();

	public virtual int EncryptExplicitNonceRecord(byte[] buffer, int length) => throw new NotSupportedException();

	public virtual int DecryptExplicitNonceRecord(byte[] buffer, int length) => throw new NotSupportedException();

	public virtual void ReleaseAeadEncryptor()
	{
	}

	public virtual void ReleaseAeadDecryptor()
	{
	}

	public virtual void ReleaseExplicitEncryptor()
	{
	}

	public virtual void ReleaseExplicitDecryptor()
	{
	}
}
