/*
 * Opens one AEAD record in place with no explicit nonce on the wire. The nonce is the stored IV
 * with the sequence number XORed into its last 8 bytes.
 */
using System;
using System.Security.Cryptography;


using Rebex.Net;

internal class ExplicitNonceRecordDecryptor:ExplicitNonceCipherState {
	public ExplicitNonceRecordDecryptor(IEncryptor gcm,byte[] iv):base(iv) {
		this.cipher=gcm;
	}
	public override int DecryptExplicitNonceRecord(byte[] buffer,int length) {
		this.cipher.Encrypt(buffer,length-16,16);
		// Removes the 16-byte tag, so a 121-byte record becomes 105 with header length 100.
		length-=16;
		buffer[3]=(byte) ((length-5)>>8);
		buffer[4]=(byte) ((length-5)&0xff);
		Array.Copy(buffer,0,this.additionalData,8,5);
		ArrayCopier.WriteInt64(this.additionalData,0,this.sequenceNumber);
		this.sequenceNumber++;
		this.cipher.SetIv(this.additionalData);
		// Refills the nonce from the stored IV each time so the previous XOR does not carry over.
		this.baseNonce.CopyTo(this.nonce,0);
		for(int i=0;i<8;i++) this.nonce[i+4]^=this.additionalData[i];
		this.cipher.SetKey(this.nonce);

		// decrypt the data
		try {
			int length2=this.cipher.TransformFinalBlock(buffer,5,length-5,buffer,5);
			length2+=5;
			return length2;
		} catch(Exception x) {
			throw new TlsException(AlertDescription.DecryptionFailed,x);
		}
	}

	public override void ReleaseExplicitDecryptor() {
		this.cipher.Dispose();
	}

	private readonly IEncryptor cipher;
	private long sequenceNumber;
}
