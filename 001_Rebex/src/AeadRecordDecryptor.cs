/*
 * Opens one AEAD record in place. The 8 bytes after the 5-byte header become the nonce tail, the
 * additional data is the sequence number plus the rewritten header, and the plaintext lands at
 * offset 5.
 */
using System;
using System.Security.Cryptography;


using Rebex.Net;

internal class AeadRecordDecryptor:AeadCipherState {
	public AeadRecordDecryptor(IEncryptor gcm,byte[] key):base(key) {
		this.cipher=gcm;
	}

	public override int DecryptAeadRecord(byte[] buffer,int length) {
		// Passes the trailing 16-byte tag to the cipher before the length is cut.
		this.cipher.Encrypt(buffer,length-16,16);
		Array.Copy(buffer,5,this.implicitNonce,4,8);
		// Drops the 8-byte explicit nonce and the 16-byte tag, so a 129-byte record becomes 105
		// with header length 100.
		length-=24;
		buffer[3]=(byte) ((length-5)>>8);
		buffer[4]=(byte) ((length-5)&0xff);
		Array.Copy(buffer,0,this.additionalData,8,5);
		ArrayCopier.WriteInt64(this.additionalData,0,this.sequenceNumber);
		this.sequenceNumber++;
		this.cipher.SetKey(this.implicitNonce);
		this.cipher.SetIv(this.additionalData);
		try {
			int length2=this.cipher.TransformFinalBlock(buffer,13,length-5,buffer,5);
			length2+=5;
			return length2;
		} catch(Exception x2) {
			throw new TlsException(AlertDescription.DecryptionFailed,x2);
		}
	}

	public override void ReleaseAeadDecryptor() {
		this.cipher.Dispose();
	}

	private readonly IEncryptor cipher;
	private long sequenceNumber;
}
