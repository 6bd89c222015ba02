/// <summary>
/// Builds, signs, reads and writes a certification request made of three parts: the encoded request
/// info, a signature algorithm and a signature value. A new request starts from a subject and a
/// public key, and it takes extensions until one of the Sign methods runs. Signing encodes the
/// request info once, freezes the extension and attribute collections, and signs those exact bytes.
/// A parsed request arrives as DER or PEM bytes: the codec fills the three parts through GetChild,
/// and End then decodes the request info from its raw bytes. Saving, encoding and verifying all
/// require a signature, and a request can be signed only once.
/// </summary>
internal class CertificateRequest :  Rebex.Security.Cryptography.Asn1.IAsn1Node
{
	private Asn1SetContainer requestInfoData;

	private Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier signatureAlgorithm;

	private BitStringValue signatureValue;

	private SignedPublicKeyAndChallenge requestInfo;

	private Rebex.Security.Certificates.DistinguishedName subjectName;

	private Rebex.Security.Certificates.CertificateExtensionCollection extensions;

	/// <summary>
	/// Only the request info is built here. requestInfoData, signatureAlgorithm and signatureValue
	/// stay null until signing, and that null signature is what EnsureSigned checks for.
	/// </summary>
	public CertificateRequest(Rebex.Security.Certificates.DistinguishedName subject, Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey)
	{
		if (subject == null)
		{
			throw new System.ArgumentNullException("subject");
		}
		if (publicKey == null)
		{
			throw new System.ArgumentNullException("publicKey");
		}
		requestInfo = new SignedPublicKeyAndChallenge();
		subjectName = subject;
		requestInfo.PublicKey = publicKey;
		extensions = new Rebex.Security.Certificates.CertificateExtensionCollection();
		requestInfo.Subject = subject;
	}

	public CertificateRequest(byte[] request)
	{
		if (request == null)
		{
			throw new System.ArgumentNullException("request");
		}
		if (request.Length == 0)
		{
			throw new System.ArgumentException("No data.", "request");
		}
		// 48 (0x30) is the DER tag of a constructed SEQUENCE, which an encoded request starts
		// with. Any other first byte makes the input be read as PEM text.
		if (request[0] != 48)
		{
			request = DecodePem(request);
		}
		Asn1Codec.Decode(this, request);
	}

	private static byte[] DecodePem(byte[] data)
	{
		for (int i = 0; i < data.Length; i++)
		{
			byte b = data[i];
			// Any byte of 127 or above cannot be ASCII PEM text, so the input is rejected before
			// it is decoded to a string.
			if (b >= 127)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid certification request format.");
			}
		}
		string text = CodePageProvider.Ascii.GetString(data, 0, data.Length);
		// Trailing NUL characters are stripped before whitespace, so a zero-padded buffer still
		// ends with the END marker.
		text = text.TrimEnd(default(char)).Trim();
		// Rewrites the NEW CERTIFICATE REQUEST marker form into the plain one, so a single pair of
		// markers covers both forms.
		text = text.Replace("NEW CERTIFICATE REQUEST", "CERTIFICATE REQUEST");
		string text2 = "-----BEGIN CERTIFICATE REQUEST-----";
		string text3 = "-----END CERTIFICATE REQUEST-----";
		if (!text.StartsWith(text2, System.StringComparison.Ordinal))
		{
			throw new System.Security.Cryptography.CryptographicException("Invalid certification request format.");
		}
		if (!text.EndsWith(text3, System.StringComparison.Ordinal))
		{
			throw new System.Security.Cryptography.CryptographicException("Invalid certification request format.");
		}
		// Keeps only the text between the markers. The begin marker is 35 characters and the end
		// marker 33, so a trimmed text of 100 characters leaves 32 characters of Base-64;
		// FromBase64String skips the line breaks in it as whitespace.
		text = text.Substring(text2.Length, text.Length - text2.Length - text3.Length);
		try
		{
			return System.Convert.FromBase64String(text);
		}
		catch (System.FormatException innerException)
		{
			throw new System.Security.Cryptography.CryptographicException("Invalid Base-64 encoding of a certification request.", innerException);
		}
	}

	private void EnsureSigned()
	{
		if (signatureValue == null)
		{
			throw new System.InvalidOperationException("The request has not been signed yet.");
		}
	}

	public void SaveToFile(string filePath)
	{
		if (filePath == null)
		{
			throw new System.ArgumentNullException("filePath");
		}
		// Checked before the file stream is created, so an unsigned request fails without creating
		// or truncating the file.
		EnsureSigned();
		System.IO.Stream stream = ArgumentFormatter.Create(filePath);
		try
		{
			WritePem(stream);
		}
		finally
		{
			if (stream != null)
			{
				((System.IDisposable)stream).Dispose();
			}
		}
	}

	public void WritePem(System.IO.Stream stream)
	{
		if (stream == null)
		{
			throw new System.ArgumentNullException("stream");
		}
		byte[] data = GetEncoded();
		// Disposing this writer in the finally block flushes the PEM text into the wrapper around
		// the caller's stream.
		System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(new NonClosingStream(stream, true));
		try
		{
			streamWriter.WriteLine("-----BEGIN CERTIFICATE REQUEST-----");
			Base64Writer.WriteLines(streamWriter, data);
			streamWriter.WriteLine("-----END CERTIFICATE REQUEST-----");
		}
		finally
		{
			if (streamWriter != null)
			{
				((System.IDisposable)streamWriter).Dispose();
			}
		}
	}

	public bool VerifySignature()
	{
		return VerifySignatureForSubject(null);
	}

	/// <summary>
	/// Checks the signature over the stored request info bytes using the request's own public key.
	/// Only when a subject is given does it then compare subject names by their string forms; a
	/// null subject skips the name check.
	/// </summary>
	public bool VerifySignatureForSubject(Rebex.Security.Certificates.DistinguishedName subject)
	{
		if (signatureValue == null)
		{
			throw new System.InvalidOperationException("The request has not been signed yet.");
		}
		CryptoProvider provider = new CryptoProvider();
		try
		{
			provider.ImportPublicKey(requestInfo.PublicKey);
			// These are the exact bytes that were signed or decoded, not a re-encoding, so the
			// check does not depend on the encoder reproducing them.
			byte[] hash = requestInfoData.RawData;
			if (!provider.VerifyMessage(hash, signatureValue.Value, GetSignatureParameters(provider.KeyAlgorithm)))
			{
				return false;
			}
		}
		finally
		{
			if (provider != null)
			{
				((System.IDisposable)provider).Dispose();
			}
		}
		if (subject != null && requestInfo.Subject.ToString() != subject.ToString())
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Imports the private key into a provider that is owned and disposed here. The algorithm
	/// identifier must be set before SignCore, because GetSignatureParameters reads it.
	/// </summary>
	public void Sign(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey, Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm)
	{
		if (privateKey == null)
		{
			throw new System.ArgumentNullException("privateKey");
		}
		if (signatureValue != null)
		{
			throw new System.InvalidOperationException("The request has already been signed.");
		}
		CryptoProvider provider = new CryptoProvider();
		try
		{
			provider.ImportPrivateKey(privateKey);
			signatureAlgorithm = provider.GetSignatureAlgorithm(hashAlgorithm);
			SignCore(provider);
		}
		finally
		{
			if (provider != null)
			{
				((System.IDisposable)provider).Dispose();
			}
		}
	}

	/// <summary>
	/// The caller's provider is used as is and is not disposed here, so the caller keeps ownership
	/// of it.
	/// </summary>
	public void SignWithSigner(CryptoProvider algorithm, Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm)
	{
		if (algorithm == null)
		{
			throw new System.ArgumentNullException("algorithm");
		}
		if (signatureValue != null)
		{
			throw new System.InvalidOperationException("The request has already been signed.");
		}
		signatureAlgorithm = algorithm.GetSignatureAlgorithm(hashAlgorithm);
		SignCore(algorithm);
	}

	public void SignWithKey(System.Security.Cryptography.AsymmetricAlgorithm algorithm, Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm)
	{
		if (algorithm == null)
		{
			throw new System.ArgumentNullException("algorithm");
		}
		if (signatureValue != null)
		{
			throw new System.InvalidOperationException("The request has already been signed.");
		}
		CryptoProvider provider = CryptoProvider.Wrap(algorithm, false);
		try
		{
			signatureAlgorithm = provider.GetSignatureAlgorithm(hashAlgorithm);
			SignCore(provider);
		}
		finally
		{
			if (provider != null)
			{
				((System.IDisposable)provider).Dispose();
			}
		}
	}

	private void SignCore(CryptoProvider signer)
	{
		// Extensions reach the signed data only as one attribute holding the encoded collection.
		// That attribute is added only when at least one extension exists; an empty collection
		// adds none.
		if (extensions.Count > 0)
		{
			byte[] data = Asn1Visitor.Encode(extensions);
			Rebex.Security.Cryptography.Pkcs.CryptographicAttributeNode item = new Rebex.Security.Cryptography.Pkcs.CryptographicAttributeNode((Rebex.Security.Cryptography.ObjectIdentifier)"1.2.840.113549.1.9.14", new byte[][] { data });
			requestInfo.Attributes.Add(item);
		}
		// Both collections are frozen before encoding, so later edits cannot change the request
		// info after its bytes are signed.
		extensions.SetReadOnly();
		requestInfo.Attributes.SetReadOnly();
		byte[] element = Asn1Visitor.Encode(requestInfo);
		// Keeps the encoded bytes so that GetEncoded and VerifySignature reuse exactly what was
		// signed.
		requestInfoData = new Asn1SetContainer(element);
		Rebex.Security.Cryptography.SignatureParameters parameters = GetSignatureParameters(signer.KeyAlgorithm);
		byte[] buffer = signer.SignMessage(element, parameters);
		signatureValue = new BitStringValue(buffer, 0);
	}

	private Rebex.Security.Cryptography.SignatureParameters GetSignatureParameters(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId keyAlgorithm)
	{
		Rebex.Security.Cryptography.SignatureParameters signatureParameters = new Rebex.Security.Cryptography.SignatureParameters();
		signatureParameters.HashAlgorithm = signatureAlgorithm.GetHashAlgorithm(true);
		// Only ECDsa keys get the Pkcs signature format; other key algorithms keep the default
		// format of SignatureParameters.
		if (keyAlgorithm == Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa)
		{
			signatureParameters.Format = Rebex.Security.Cryptography.SignatureFormat.Pkcs;
		}
		return signatureParameters;
	}

	public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo PublicKey => requestInfo.PublicKey;

	[System.Obsolete("This property has been deprecated and will be removed. Use PublicKey property instead.", true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public Rebex.Security.Cryptography.Pkcs.SubjectPublicKeyInfo LegacyPublicKey => throw new System.NotSupportedException("This property is no longer supported. Use PublicKey property instead.");

	public Rebex.Security.Certificates.DistinguishedName Subject => subjectName;

	public string[] GetSubjectAlternativeNames()
	{
		Rebex.Security.Certificates.CertificateExtension certificateExtension = null;
		for (int i = 0; i < extensions.Count; i++)
		{
			if (extensions[i].Oid == "2.5.29.17")
			{
				certificateExtension = extensions[i];
				break;
			}
		}
		if (certificateExtension == null)
		{
			return null;
		}
		AlternativeNameParser parser = new AlternativeNameParser();
		Asn1Codec.Decode(parser, certificateExtension.Value);
		System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
		string[] array = parser.GetNames(AlternativeNameKind.DnsName);
		for (int j = 0; j < array.Length; j++)
		{
			arrayList.Add(array[j]);
		}
		System.Net.IPAddress[] array2 = parser.GetIPAddresses();
		for (int k = 0; k < array2.Length; k++)
		{
			arrayList.Add(array2[k].ToString());
		}
		if (arrayList.Count > 0)
		{
			return (string[])arrayList.ToArray(typeof(string));
		}
		return null;
	}

	public Rebex.Security.Cryptography.Pkcs.CryptographicAttributeCollection Attributes => requestInfo.Attributes;

	public Rebex.Security.Certificates.CertificateExtensionCollection Extensions => extensions;

	/// <summary>
	/// Goes through Accept, where requestInfoData is written as it was built from the signed or
	/// decoded bytes.
	/// </summary>
	public byte[] GetEncoded()
	{
		EnsureSigned();
		return Asn1Visitor.Encode(this);
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Codec.CheckType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
	}

	Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.GetChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int index)
	{
		// Children are matched by position in the outer sequence: request info, then algorithm,
		// then signature. Any later element gets null.
		switch (index)
		{
		case 0:
			// The request info is held as raw bytes at this stage and decoded only in End, so
			// verification can use the bytes exactly as received.
			requestInfoData = new Asn1SetContainer();
			return requestInfoData;
		case 1:
			signatureAlgorithm = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
			return signatureAlgorithm;
		case 2:
			signatureValue = new BitStringValue();
			return signatureValue;
		default:
			return null;
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.End()
	{
		// All three elements are required; a sequence with fewer of them fails here rather than
		// leaving a half-filled request.
		if (requestInfoData == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Certificate request info not found in certification request.");
		}
		if (signatureAlgorithm == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Signature algorithm not found in certification request.");
		}
		if (signatureValue == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Signature not found in certification request.");
		}
		requestInfo = new SignedPublicKeyAndChallenge();
		Asn1Codec.Decode(requestInfo, requestInfoData.RawData);
		subjectName = requestInfo.Subject.CreateCopy();
		using (System.Collections.Generic.IEnumerator<Rebex.Security.Cryptography.Pkcs.CryptographicAttributeNode> enumerator = requestInfo.Attributes.GetNodeEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Rebex.Security.Cryptography.Pkcs.CryptographicAttributeNode current = enumerator.Current;
				// An attribute with this OID carries the encoded extension collection in its first
				// value. If several such attributes appear the last one wins, and one with no
				// values is skipped.
				if (current.Oid.Value == "1.2.840.113549.1.9.14" && current.Values.Count > 0)
				{
					byte[] value = current.Values[0];
					extensions = new Rebex.Security.Certificates.CertificateExtensionCollection(value);
					// Parsed extensions are read-only, matching the state of a request after
					// signing.
					extensions.SetReadOnly();
				}
			}
		}
		// When no extension attribute exists, the collection is empty but is not made read-only
		// here, unlike a parsed one.
		extensions = extensions ?? new Rebex.Security.Certificates.CertificateExtensionCollection();
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(Asn1Visitor visitor)
	{
		// Writes the parts in the same order that GetChild expects when reading.
		visitor.WriteSequence(requestInfoData, signatureAlgorithm, signatureValue);
	}
}
