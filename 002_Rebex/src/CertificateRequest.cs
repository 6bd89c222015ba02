/*
 * Builds, signs, parses and saves a certification request as DER or PEM. A new request starts from
 * a subject and public key held in a SignedPublicKeyAndChallenge. Sign encodes that info,
 * including any extensions as one extension-request attribute, keeps the exact bytes in
 * EncodedRequestInfo and signs those bytes. Parsing works the other way: the byte constructor
 * hands the DER to Asn1Helper.Decode, which drives the IAsn1Node members to fill the three
 * top-level parts, and Complete then decodes the info bytes and recovers the subject and
 * extensions. Encode, SaveToStream, SaveToFile and Verify all require a signature, so a built
 * request must be signed first, and a parsed request can never be signed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class CertificateRequest : IAsn1Node
{
    private const string PemHeader = "-----BEGIN CERTIFICATE REQUEST-----";
    private const string PemFooter = "-----END CERTIFICATE REQUEST-----";
    /// <summary>
    /// OID of the extension-request attribute; SignWith writes the extensions under it and Complete
    /// reads them back from it.
    /// </summary>
    private const string ExtensionRequestOid = "1.2.840.113549.1.9.14";
    /// <summary>
    /// Subject alternative name extension OID, matched by GetSubjectAlternativeNames against each
    /// extension's Oid string.
    /// </summary>
    private const string SubjectAlternativeNameOid = "2.5.29.17";

    /// <summary>
    /// Exact DER bytes of the request info. The signature covers these bytes, so Verify and Save
    /// use them rather than re-encoding _info.
    /// </summary>
    private EncodedRequestInfo _requestInfo;
    private AlgorithmIdentifier _signatureAlgorithm;
    private SignatureValue _signature;
    private SignedPublicKeyAndChallenge _info;
    /// <summary>
    /// Subject returned by the Subject property: the caller's own instance for a built request, and
    /// the result of Copy on the decoded subject for a parsed one.
    /// </summary>
    private DistinguishedName _subject;
    /// <summary>
    /// Extensions to request. They stay writable until signing, and are read-only once signed or
    /// when decoded from an extension-request attribute.
    /// </summary>
    private CertificateExtensionCollection _extensions;

    /// <summary>
    /// Starts an unsigned request. Extensions and attributes can still be added, and Sign must run
    /// before the request can be encoded or saved.
    /// </summary>
    public CertificateRequest(DistinguishedName subject, PublicKeyInfo publicKey)
    {
        if (subject == null)
            throw new ArgumentNullException("subject");
        if (publicKey == null)
            throw new ArgumentNullException("publicKey");

        _info = new SignedPublicKeyAndChallenge();
        _info.Subject = subject;
        _info.PublicKey = publicKey;
        _subject = subject;
        _extensions = new CertificateExtensionCollection();
    }

    /// <summary>
    /// Parses a DER or PEM request. Decoding throws unless the request info, signature algorithm
    /// and signature are all present (see Complete).
    /// </summary>
    public CertificateRequest(byte[] request)
    {
        if (request == null)
            throw new ArgumentNullException("request");
        if (request.Length == 0)
            throw new ArgumentException("No data.", "request");

        // A DER-encoded request starts with a SEQUENCE tag; anything else is treated as PEM text.
        if (request[0] != 48)
            request = DecodePem(request);

        Asn1Helper.Decode(this, request);
    }

    /// <summary>
    /// Turns PEM text into DER. Any byte of 127 or more is rejected before the ASCII conversion.
    /// Trailing NUL padding and surrounding whitespace are then trimmed, and the NEW CERTIFICATE
    /// REQUEST label is rewritten so that both label forms match the header and footer checked
    /// below.
    /// </summary>
    private static byte[] DecodePem(byte[] request)
    {
        for (int i = 0; i < request.Length; i++)
        {
            if (request[i] >= 127)
                throw new System.Security.Cryptography.CryptographicException("Invalid certification request format.");
        }

        var text = TextEncodings.Ascii.GetString(request, 0, request.Length);
        text = text.TrimEnd('\0').Trim();
        text = text.Replace("NEW CERTIFICATE REQUEST", "CERTIFICATE REQUEST");

        var header = PemHeader;
        var footer = PemFooter;

        if (!text.StartsWith(header, StringComparison.Ordinal))
            throw new System.Security.Cryptography.CryptographicException("Invalid certification request format.");
        if (!text.EndsWith(footer, StringComparison.Ordinal))
            throw new System.Security.Cryptography.CryptographicException("Invalid certification request format.");

        // Keeps only the Base64 body between the header and the footer. For example, 100
        // characters of text around a 35-character header and a 33-character footer leave 32
        // characters. Line breaks left inside the body are skipped by Convert.FromBase64String.
        text = text.Substring(header.Length, text.Length - header.Length - footer.Length);

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException ex)
        {
            // A malformed body is reported as CryptographicException with the FormatException kept
            // as the inner exception, matching the other format errors of this method.
            throw new System.Security.Cryptography.CryptographicException("Invalid Base-64 encoding of a certification request.", ex);
        }
    }

    private void EnsureSigned()
    {
        if (_signature == null)
            throw new InvalidOperationException("The request has not been signed yet.");
    }

    public void SaveToFile(string filePath)
    {
        if (filePath == null)
            throw new ArgumentNullException("filePath");

        // Checked before the file is created, so an unsigned request leaves no empty file behind.
        EnsureSigned();

        using (Stream stream = PathNormalizer.Create(filePath))
        {
            SaveToStream(stream);
        }
    }

    public void SaveToStream(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException("stream");

        // Encode throws for an unsigned request before anything is written to the stream.
        var data = Encode();

        // Disposing the writer flushes the PEM lines. The writer owns the LeaveOpenStream wrapper,
        // not the caller's stream directly.
        using (var writer = new StreamWriter(new LeaveOpenStream(stream, true)))
        {
            writer.WriteLine(PemHeader);
            Base64Writer.WriteLines(writer, data);
            writer.WriteLine(PemFooter);
        }
    }

    public bool Verify()
    {
        return Verify(null);
    }

    /// <summary>
    /// Checks that the signature over the stored request-info bytes verifies with the public key
    /// carried in the request itself. When a subject is given, it also checks that the subject's
    /// string form equals the request's subject. Either mismatch returns false.
    /// </summary>
    public bool Verify(DistinguishedName subject)
    {
        if (_signature == null)
            throw new InvalidOperationException("The request has not been signed yet.");

        using (var key = new KeyAgreement())
        {
            key.ImportPublicKey(_info.PublicKey);
            var data = _requestInfo.Data;
            // Takes the hash from the stored signature algorithm, so a parsed request is checked
            // with the algorithm it declares.
            var parameters = GetSignatureParameters(key.KeyAlgorithm);
            if (!key.VerifyMessage(data, _signature.Value, parameters))
                return false;
        }

        // Subjects are compared by their ToString output, so two names count as equal only when
        // they render to the same text.
        if (subject != null && _info.Subject.ToString() != subject.ToString())
            return false;

        return true;
    }

    /// <summary>
    /// Each Sign overload signs once; a second call on any of them throws. The signature algorithm
    /// has to be set before SignWith, because GetSignatureParameters reads it.
    /// </summary>
    public void Sign(PrivateKeyInfo privateKey, SignatureHashAlgorithm hashAlgorithm)
    {
        if (privateKey == null)
            throw new ArgumentNullException("privateKey");
        if (_signature != null)
            throw new InvalidOperationException("The request has already been signed.");

        using (var key = new KeyAgreement())
        {
            key.ImportPrivateKey(privateKey);
            _signatureAlgorithm = key.GetSignatureAlgorithm(hashAlgorithm);
            SignWith(key);
        }
    }

    /// <summary>
    /// Uses a KeyAgreement supplied by the caller, which this method does not dispose.
    /// </summary>
    public void Sign(KeyAgreement algorithm, SignatureHashAlgorithm hashAlgorithm)
    {
        if (algorithm == null)
            throw new ArgumentNullException("algorithm");
        if (_signature != null)
            throw new InvalidOperationException("The request has already been signed.");

        _signatureAlgorithm = algorithm.GetSignatureAlgorithm(hashAlgorithm);
        SignWith(algorithm);
    }

    /// <summary>
    /// Wraps the .NET AsymmetricAlgorithm in a temporary KeyAgreement that is disposed after
    /// signing.
    /// </summary>
    public void Sign(System.Security.Cryptography.AsymmetricAlgorithm algorithm, SignatureHashAlgorithm hashAlgorithm)
    {
        if (algorithm == null)
            throw new ArgumentNullException("algorithm");
        if (_signature != null)
            throw new InvalidOperationException("The request has already been signed.");

        using (var key = KeyAgreement.Create(algorithm, false))
        {
            _signatureAlgorithm = key.GetSignatureAlgorithm(hashAlgorithm);
            SignWith(key);
        }
    }

    /// <summary>
    /// Freezes, encodes and signs the request info. Extensions are added as a single
    /// extension-request attribute only when there is at least one. Both collections are then made
    /// read-only, so the signed bytes cannot drift from what the properties show.
    /// </summary>
    private void SignWith(KeyAgreement key)
    {
        if (_extensions.Count > 0)
        {
            var encodedExtensions = AsnWriter.Encode(_extensions);
            var attribute = new CryptographicAttributeNode(new ObjectIdentifier(ExtensionRequestOid), new byte[][] { encodedExtensions });
            _info.Attributes.Add(attribute);
        }

        _extensions.MakeReadOnly();
        _info.Attributes.MakeReadOnly();

        // These bytes become _requestInfo and are the exact input to SignMessage, so Encode later
        // writes the signed bytes unchanged.
        var data = AsnWriter.Encode(_info);
        _requestInfo = new EncodedRequestInfo(data);

        var parameters = GetSignatureParameters(key.KeyAlgorithm);
        var signature = key.SignMessage(data, parameters);
        _signature = new SignatureValue(signature, 0);
    }

    /// <summary>
    /// Builds the parameters shared by signing and verifying. Both sides must agree on the hash
    /// and, for ECDSA keys, on the PKCS signature format.
    /// </summary>
    private SignatureParameters GetSignatureParameters(AsymmetricKeyAlgorithmId keyAlgorithm)
    {
        var parameters = new SignatureParameters();
        parameters.HashAlgorithm = _signatureAlgorithm.GetHashAlgorithm(true);

        if (keyAlgorithm == AsymmetricKeyAlgorithmId.ECDsa)
            parameters.Format = SignatureFormat.Pkcs;

        return parameters;
    }

    public PublicKeyInfo PublicKey
    {
        get { return _info.PublicKey; }
    }

    [Obsolete("This property has been deprecated and will be removed. Use PublicKey property instead.", true)]
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public SubjectPublicKeyInfo ObsoletePublicKeyInfo
    {
        get { throw new NotSupportedException("This property is no longer supported. Use PublicKey property instead."); }
    }

    public DistinguishedName Subject
    {
        get { return _subject; }
    }

    /// <summary>
    /// Reads the first subject alternative name extension. It returns the names from
    /// reader.GetNames first, then the IP addresses in string form. It returns null, not an empty
    /// array, when that extension is missing or yields no names.
    /// </summary>
    public string[] GetSubjectAlternativeNames()
    {
        CertificateExtension extension = null;
        for (int i = 0; i < _extensions.Count; i++)
        {
            if (_extensions[i].Oid == SubjectAlternativeNameOid)
            {
                extension = _extensions[i];
                break;
            }
        }

        if (extension == null)
            return null;

        var reader = new GeneralNamesReader();
        Asn1Helper.Decode(reader, extension.Value);

        var names = new List<string>();

        var dnsNames = reader.GetNames(SecurityLevel.Medium2);
        for (int i = 0; i < dnsNames.Length; i++)
            names.Add(dnsNames[i]);

        IPAddress[] addresses = reader.GetIPAddresses();
        for (int i = 0; i < addresses.Length; i++)
            names.Add(addresses[i].ToString());

        if (names.Count == 0)
            return null;

        return names.ToArray();
    }

    /// <summary>
    /// Attributes added here before signing end up in the signed info; after signing the collection
    /// is read-only.
    /// </summary>
    public CryptographicAttributeCollection RequestAttributes
    {
        get { return _info.Attributes; }
    }

    public CertificateExtensionCollection Extensions
    {
        get { return _extensions; }
    }

    /// <summary>
    /// Writes the outer SEQUENCE of request info, signature algorithm and signature through
    /// IAsn1Node.Save.
    /// </summary>
    public byte[] Encode()
    {
        EnsureSigned();
        return AsnWriter.Encode(this);
    }

    void IAsn1Node.Initialize(Asn1Type type, bool isConstructed, int length)
    {
        // The outer element has to be a constructed SEQUENCE.
        Asn1Helper.CheckType(Asn1Type.Sequence, type, isConstructed);
    }

    /// <summary>
    /// Fills the three parts by position and returns null for any further child.
    /// </summary>
    IAsn1Node IAsn1Node.CreateChild(Asn1Type type, bool isConstructed, int index)
    {
        switch (index)
        {
            case 0:
                _requestInfo = new EncodedRequestInfo();
                return _requestInfo;

            case 1:
                _signatureAlgorithm = new AlgorithmIdentifier();
                return _signatureAlgorithm;

            case 2:
                _signature = new SignatureValue();
                return _signature;

            default:
                return null;
        }
    }

    /// <summary>
    /// Nothing is read at this level; the content arrives through the child nodes.
    /// </summary>
    void IAsn1Node.SetValue(byte[] buffer, int offset, int count)
    {
    }

    /// <summary>
    /// Runs after all children are decoded. It rejects a request that lacks any of the three parts,
    /// decodes the request info from its stored bytes, and rebuilds the subject and extensions.
    /// </summary>
    void IAsn1Node.Complete()
    {
        if (_requestInfo == null)
            throw new System.Security.Cryptography.CryptographicException("Certificate request info not found in certification request.");
        if (_signatureAlgorithm == null)
            throw new System.Security.Cryptography.CryptographicException("Signature algorithm not found in certification request.");
        if (_signature == null)
            throw new System.Security.Cryptography.CryptographicException("Signature not found in certification request.");

        _info = new SignedPublicKeyAndChallenge();
        Asn1Helper.Decode(_info, _requestInfo.Data);
        _subject = _info.Subject.Copy();

        using (IEnumerator<CryptographicAttributeNode> attributes = _info.Attributes.EnumerateNodes())
        {
            while (attributes.MoveNext())
            {
                var attribute = attributes.Current;
                // Only the first value of an extension-request attribute is read. If several such
                // attributes exist, the last one wins.
                if (attribute.Oid.Value == ExtensionRequestOid && attribute.Values.Count != 0)
                {
                    var value = attribute.Values[0];
                    _extensions = new CertificateExtensionCollection(value);
                    _extensions.MakeReadOnly();
                }
            }
        }

        // A request without extensions gets an empty collection, so Extensions and
        // GetSubjectAlternativeNames never see null.
        _extensions = _extensions ?? new CertificateExtensionCollection();
    }

    void IAsn1Node.Save(AsnWriter writer)
    {
        // The order matches the CreateChild indices 0, 1 and 2 used when decoding.
        writer.WriteSequence(new IAsn1Node[] { _requestInfo, _signatureAlgorithm, _signature });
    }
}
