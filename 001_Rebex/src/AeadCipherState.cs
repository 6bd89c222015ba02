/*
 * Base state for AEAD record ciphers: a 12-byte nonce seeded from the key, plus 13-byte additional
 * data.
 */
using System;

internal abstract class AeadCipherState:CipherStateBase {
	public AeadCipherState(byte[] key) {
		this.implicitNonce=new byte[12];
		key.CopyTo(this.implicitNonce,0);
		this.additionalData=new byte[13];
	}
	protected readonly byte[] implicitNonce;
	protected readonly byte[] additionalData;
}
