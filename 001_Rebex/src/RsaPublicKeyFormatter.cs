using System;
using Rebex.Security.Cryptography.Pkcs;

// Formats RSA public keys as native key blobs.
internal class RsaPublicKeyFormatter : IKeyInfoFormat
{
	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
		=> throw new NotSupportedException();

	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null)
			throw new ArgumentNullException("publicKeyInfo");

		var rsaParameters = publicKeyInfo.GetRSAParameters();

		return RsaParametersToPublicKeyBlobConverter(ref rsaParameters);
	}

	private byte[] RsaParametersToPublicKeyBlobConverter(ref System.Security.Cryptography.RSAParameters parameters)
	{
		byte[] publicExponent;

		RsaParameterValidator.ValidateRsaParameters(ref parameters);

		// The buffer is sized to the fixed header struct plus the modulus bytes.
		BigEndianWriter blob = new BigEndianWriter(new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(RsaKeyStructure.PublicKeyBlob)) + parameters.Modulus.Length]);

		// blob header
		blob.WriteByte(6);
		blob.WriteByte(2);
		blob.WriteWord(0);            // reserved
		blob.WriteDWord(41984);

		// RSA public key header
		blob.WriteDWord(826364754);

		// the modulus size in bits
		int bitLength = parameters.Modulus.Length * 8;

		blob.WriteDWord(bitLength);

		// write the public exponent in a 4-byte fixed space
		publicExponent = new byte[4];
		Array.Copy(parameters.Exponent, 0, publicExponent, publicExponent.Length - parameters.Exponent.Length, parameters.Exponent.Length);
		Array.Reverse(publicExponent, 0, publicExponent.Length);
		blob.Write(publicExponent);

		// write the modulus in reversed byte order, copy the parameter array so we don't modify it
		var modulus = ArrayCopier.Get(parameters.Modulus, 0, parameters.Modulus.Length);

		Array.Reverse(modulus, 0, modulus.Length);
		blob.Write(modulus);

		return blob.ToArray();
	}
}
