using System;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

// Converts elliptic curve keys between native key blobs and key info structures.
internal class AsymmetricKeyConverter : IKeyBlobConverter, IKeyInfoPackager, IKeyInfoFormat
{
	// The name and size of the underlying key.
	private readonly CngKeyDescriptor _complexName;
	private readonly AsymmetricKeySize _keySize;

	/// <summary>
	/// Both arguments are required and are kept unchanged; every later conversion reads them.
	/// </summary>
	public AsymmetricKeyConverter(CngKeyDescriptor complexName, AsymmetricKeySize keySize)
	{
		if (complexName == null)
			throw new ArgumentNullException("complexName");
		if (keySize == null)
			throw new ArgumentNullException("keySize");

		_complexName = complexName;
		_keySize = keySize;
	}

	public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob)
	{
		if (keyBlob == null)
			throw new ArgumentNullException("keyBlob");

		var layout = _complexName.KeyAlgorithmId;
		PrivateKeyInfo result;

		// Only the ECDH and ECDsa algorithm ids are accepted; any other id throws
		// CryptographicException before the blob is read.
		switch (layout)
		{
			case AsymmetricKeyAlgorithmId.ECDH:
			case AsymmetricKeyAlgorithmId.ECDsa:
				AlgorithmIdentifier algorithm = AlgorithmIdentifierFactory.Create(_complexName.Name);
				byte[] d, q;

				// For this OID the blob is split into d and q and both are stored. Otherwise the
				// blob is first converted, then ASN-decoded under the descriptor's name, and only
				// that decoded value is stored, with null as the second value.
				if (algorithm.Oid.Value == "1.3.101.110")
				{
					EcKeyBlobs.ParsePrivateKeyBlob(keyBlob, out d, out q);
					result = new PrivateKeyInfo(algorithm, d, q, layout);
				}
				else
				{
					var nstandardKeyBlob = EcKeyBlobs.ConvertPrivateKeyBlob(keyBlob);
					nstandardKeyBlob = AsnKeyInfo.DecodePrivateKey(nstandardKeyBlob, _complexName.Name);
					result = new PrivateKeyInfo(algorithm, nstandardKeyBlob, null, layout);
				}
				break;

			default:
				throw new System.Security.Cryptography.CryptographicException("Unexpected key type.");
		}

		return result;
	}

	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null)
			throw new ArgumentNullException("privateKeyInfo");

		byte[] d = privateKeyInfo.GetPrivateKeyBytes();
		CurveKind namedCurve = EcKeyBlobs.ToPublicCurve(_complexName.Key);
		int keySize = _keySize.SizeInBytes;
		byte[] q;

		// Only keys with this OID put their public bytes into the built blob; other keys are
		// passed to the export call with d alone.
		if (privateKeyInfo.KeyAlgorithm.Oid.Value == "1.3.101.110")
		{
			q = privateKeyInfo.GetPublicKeyBytes();
			return EcKeyBlobs.BuildPrivateKeyBlob(d, q, namedCurve, keySize);
		}
		else
		{
			return EcKeyBlobs.ExportPublicKeyBlob(d, namedCurve, keySize);
		}
	}

	public PublicKeyInfo DecodePublicKey(byte[] keyBlob)
	{
		if (keyBlob == null)
			throw new ArgumentNullException("keyBlob");

		AlgorithmIdentifier algorithm = AlgorithmIdentifierFactory.Create(_complexName.Name);

		// The flag tells the blob parser which public value layout to expect.
		var isCurve25519 = algorithm.Oid.Value == "1.3.101.110";
		byte[] q = EcKeyBlobs.ParsePublicKeyBlob(keyBlob, isCurve25519);

		return new PublicKeyInfo(algorithm, q);
	}

	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null)
			throw new ArgumentNullException("publicKeyInfo");

		var isCurve25519 = publicKeyInfo.KeyAlgorithm.Oid.Value == "1.3.101.110";

		// The curve is looked up with ToPrivateCurve here, while EncodePrivateKey uses
		// ToPublicCurve.
		CurveKind namedCurve = EcKeyBlobs.ToPrivateCurve(_complexName.Key);

		return EcKeyBlobs.EncodeEcPrivateBlob(publicKeyInfo.GetPublicKeyBytes(), namedCurve, _keySize.SizeInBytes, isCurve25519);
	}
}
