/*
 * Decrypts a block-cipher record in place, strips padding and, for TLS 1.1 and later, the leading
 * IV block, then checks the MAC over the rewritten header and content. Padding and MAC failures
 * both end in BadRecordMac, and the sequence number advances only for a record that passes.
 */
using System;
using System.Security.Cryptography;

using Rebex.Net;

internal class BlockCipherDecryptor:RecordCipherBase {
	public BlockCipherDecryptor(IHashAlgorithm hashAlgThis,ICryptoTransform transform,bool padded,TlsProtocol protocol):base(hashAlgThis,protocol) {
		this.transform=transform;
		this.hashSize=hashAlgThis.HashSize/8;
		this.padded=padded;
		this.blockSize=transform.InputBlockSize;
	}
	public override ICryptoTransform Transform { get {return transform;} }
	public override int DecryptBlockRecord(byte[] buffer,int length) {
		try {
			this.transform.TransformBlock(buffer,5,length-5,buffer,5);
		} catch(Exception x) {
			throw new TlsException(AlertDescription.DecryptionFailed,x);
		}
		int length2=length-this.hashSize;
		bool failed=false;
		if(this.padded) {
			byte padding=buffer[length-1];
			// Example: TLS 1.1, 16-byte blocks, 20-byte MAC, and an 85-byte record ending in 5
			// give 85-20-6 = 59, then 59-16 = 43, leaving 38 content bytes.
			length2-=padding+1;
			if(length2<5) throw new TlsException(AlertDescription.BadRecordMac);
			if(version>=TlsVersion.Tls1_0) {
				// check the padding
				for(int i=length2+this.hashSize;i<length;i++) if(buffer[i]!=padding) failed=true;
			}
			if(version>=TlsVersion.Tls1_1) {
				// TLS 1.1 and later - remove one additional block (IV)
				length2-=this.blockSize;
				if(length2<5) throw new TlsException(AlertDescription.BadRecordMac);
				// move MAC forward
				Array.Copy(buffer,5+this.blockSize,buffer,5,length2-5+this.hashSize);
			}
		}
		// calculate hash
		buffer[3]=(byte) ((length2-5)>>8);
		buffer[4]=(byte) ((length2-5)&0xff);
		byte[] hash2=this.ComputeMac(buffer,0,length2);
		for(int i=0;i<this.hashSize;i++) if(buffer[length2+i]!=hash2[i]) {
			// hash mismatch
			failed=true;
		}
		if(failed) throw new TlsException(AlertDescription.BadRecordMac);
		this.IncrementSequenceNumber();
		return length2;
	}
	public override void ReleaseBlockCipher() {
		this.transform.Dispose();
		base.DisposeMac();
	}
	private ICryptoTransform transform;
	private int hashSize;
	private readonly bool padded;
	private int blockSize;
}
