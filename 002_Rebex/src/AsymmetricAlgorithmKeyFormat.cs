using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// CNG key blob format for elliptic curve keys that does not
/// contain any domain algorithms.
/// </summary>
/// <threadsafety static="true" instance="true" />
internal class AsymmetricAlgorithmKeyFormat : IBlobKeyFormat, IPrivateKeyCodec, IPublicKeyCodec
{
	private readonly AsymmetricKeyDescriptor descriptor;

	private readonly AsymmetricKeySize keySize;

	public AsymmetricAlgorithmKeyFormat(AsymmetricKeyDescriptor complexName, AsymmetricKeySize keySize)
	{
		if (complexName == null)
		{
			throw new ArgumentNullException("complexName");
		}
		if (keySize == null)
		{
			throw new ArgumentNullException("keySize");
		}
		this.keySize = keySize;
		this.descriptor = complexName;
	}

	public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		if (keyBlob == null)
		{
			throw new ArgumentNullException("keyBlob");
		}
		AsymmetricKeyAlgorithmId algorithmId = this.descriptor.AlgorithmId;
		// Only ECDsa and ECDH descriptors are decoded; any other algorithm id is rejected before
		// the blob is read.
		if (algorithmId != AsymmetricKeyAlgorithmId.ECDsa && algorithmId != AsymmetricKeyAlgorithmId.ECDH)
		{
			throw new CryptographicException("Unexpected key type.");
		}
		AlgorithmIdentifier algorithmIdentifier = AlgorithmIdentifiers.myy(this.descriptor.Name);
		// Decoding branches on the descriptor's OID, whereas EncodePrivateKey branches on the OID
		// stored in the key info it is given.
		if (algorithmIdentifier.Oid.Value == "1.3.101.110")
		{
			byte[] privateKey;
			byte[] publicKey;
			CurveValidator.tuc(keyBlob, out privateKey, out publicKey);
			return new PrivateKeyInfo(algorithmIdentifier, privateKey, publicKey, algorithmId);
		}
		byte[] m = CurveValidator.tue(keyBlob);
		m = KeyWrapper.dob(m, this.descriptor.Name);
		// The public key is passed as null here, so for these curves the decoded info carries only
		// the private value.
		return new PrivateKeyInfo(algorithmIdentifier, m, null, algorithmId);
	}

	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null)
		{
			throw new ArgumentNullException("privateKeyInfo");
		}
		byte[] privateKey = privateKeyInfo.pfo();
		// Private blobs take their header tag from ttz while EncodePublicKey uses tua, both keyed
		// on the same source key type.
		AsnTagValue keyLengthAlgorithm = CurveValidator.ttz(this.descriptor.SourceKeyType);
		int sizeInBytes = this.keySize.SizeInBytes;
		if (privateKeyInfo.KeyAlgorithm.Oid.Value == "1.3.101.110")
		{
			byte[] d = privateKeyInfo.pfq();
			return CurveValidator.tub(privateKey, d, keyLengthAlgorithm, sizeInBytes);
		}
		return CurveValidator.tud(privateKey, keyLengthAlgorithm, sizeInBytes);
	}

	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		if (keyBlob == null)
		{
			throw new ArgumentNullException("keyBlob");
		}
		AlgorithmIdentifier algorithmIdentifier = AlgorithmIdentifiers.myy(this.descriptor.Name);
		bool otherNamedCurve = algorithmIdentifier.Oid.Value == "1.3.101.110";
		byte[] publicKey = CurveValidator.tui(keyBlob, otherNamedCurve);
		return new PublicKeyInfo(algorithmIdentifier, publicKey);
	}

	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null)
		{
			throw new ArgumentNullException("publicKeyInfo");
		}
		bool otherNamedCurve = publicKeyInfo.KeyAlgorithm.Oid.Value == "1.3.101.110";
		AsnTagValue keyLengthAlgorithm = CurveValidator.tua(this.descriptor.SourceKeyType);
		return CurveValidator.tuh(publicKeyInfo.wnj(), keyLengthAlgorithm, this.keySize.SizeInBytes, otherNamedCurve);
	}
}
