/*
 * Parses a signed public key and challenge (SPKAC) structure and verifies it.
 * SignedPublicKeyAndChallenge2 decodes the outer ASN.1 sequence of signed content, signature
 * algorithm and signature, and keeps the signed content as raw bytes. Once all three parts are
 * present, it decodes those bytes again into PublicKeyAndChallenge, which holds the public key
 * info and the challenge. Verify checks the signature over those exact bytes with the embedded
 * public key, then compares the challenge text. Both classes write themselves back as a sequence
 * of their parts, in the order they were read.
 */
using Rebex.Security.Cryptography;
using System;
using System.Security.Cryptography;

/// <summary>
/// Inner signed content, filled only by Asn1Codec.Decode through its IAsn1Node members; the
/// internal constructor leaves both fields null until decoding ends.
/// </summary>
internal class PublicKeyAndChallenge : Rebex.Security.Cryptography.Asn1.IAsn1Node
{
    Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKeyInfo;
    Challenge challenge;
    internal PublicKeyAndChallenge()
    {
    }
    public string ChallengeString
    {
        get
        {
            return challenge.ToString();
        }
    }
    public System.Security.Cryptography.RSAParameters GetRsaParameters()
    {
        return publicKeyInfo.GetRSAParameters();
    }
    public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo PublicKeyInfo
    {
        get
        {
            return publicKeyInfo;
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int length)
    {
        // Rejects any element that is not a constructed SEQUENCE.
        Asn1Codec.CheckType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
    }
    Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.GetChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int index)
    {
        // Children are matched by position: the first element becomes the public key info, the
        // second the challenge, and any further element gets null.
        switch (index)
        {
            case 0:
                {
                    publicKeyInfo = new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo();
                    return publicKeyInfo;
                }

            case 1:
                {
                    challenge = new Challenge();
                    return challenge;
                }

            default:
                {
                    return null;
                }
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
    {
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.End()
    {
        // Both children must have been seen by the end of the sequence, so a successfully decoded
        // instance has non-null publicKeyInfo and challenge.
        if (publicKeyInfo == null)
        {
            throw new CryptographicException("Public key info not found in public key and challenge.");
        }

        if (challenge == null)
        {
            throw new CryptographicException("Challenge not found in public key and challenge.");
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(Asn1Visitor writer)
    {
        // Writes the two parts in the same order GetChild reads them.
        writer.WriteSequence(new Rebex.Security.Cryptography.Asn1.IAsn1Node[] { publicKeyInfo, challenge });
    }
}

internal class SignedPublicKeyAndChallenge2 : Rebex.Security.Cryptography.Asn1.IAsn1Node
{
    /// <summary>
    /// Held as a generic container so that RawData keeps the exact encoded bytes the signature
    /// covers; re-encoding parsed fields could give different bytes and break verification.
    /// </summary>
    Asn1SetContainer encodedInfo;
    Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier signatureAlgorithm;
    BitStringValue signature;
    PublicKeyAndChallenge publicKeyAndChallenge;
    /// <summary>
    /// Decoding runs in the constructor, so incomplete data throws a CryptographicException here
    /// rather than later in Verify.
    /// </summary>
    public SignedPublicKeyAndChallenge2(byte[] data)
    {
        Asn1Codec.Decode(this, data);
    }
    public bool Verify(string expectedChallenge)
    {
        using (CryptoProvider keyAgreement = new CryptoProvider())
        {
            keyAgreement.ImportPublicKey(publicKeyAndChallenge.PublicKeyInfo);
            SignatureParameters parameters = new SignatureParameters();
            // The hash comes from the algorithm identifier in the outer structure, not from the
            // key.
            parameters.HashAlgorithm = signatureAlgorithm.GetHashAlgorithm(true);
            byte[] signedData = encodedInfo.RawData;
            // A bad signature returns false at once, before the challenge is looked at.
            if (!keyAgreement.VerifyMessage(signedData, signature.Value, parameters))
            {
                return false;
            }
        }

        // Plain string inequality is an exact, case-sensitive ordinal match, so "abc" against
        // "ABC" returns false.
        if (publicKeyAndChallenge.ChallengeString != expectedChallenge)
        {
            return false;
        }

        return true;
    }
    public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo PublicKey
    {
        get
        {
            return publicKeyAndChallenge.PublicKeyInfo;
        }
    }
    [System.ComponentModel.Browsable(false)]
    [Obsolete("This property has been deprecated and will be removed. Use PublicKey property instead.", true)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public Rebex.Security.Cryptography.Pkcs.SubjectPublicKeyInfo DeprecatedSubjectPublicKeyInfo
    {
        get
        {
            // The Obsolete attribute with true makes any use a compile error; the getter throws in
            // case it is reached another way.
            throw new NotSupportedException("This property is no longer supported. Use PublicKey property instead.");
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int length)
    {
        Asn1Codec.CheckType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
    }
    Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.GetChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int index)
    {
        // Positional, like the inner structure: 0 is the signed content, 1 the algorithm, 2 the
        // signature.
        switch (index)
        {
            case 0:
                {
                    encodedInfo = new Asn1SetContainer();
                    return encodedInfo;
                }

            case 1:
                {
                    signatureAlgorithm = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
                    return signatureAlgorithm;
                }

            case 2:
                {
                    signature = new BitStringValue();
                    return signature;
                }

            default:
                {
                    return null;
                }
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
    {
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.End()
    {
        if (encodedInfo == null)
        {
            throw new CryptographicException("Public key and challenge not found in SPKAC.");
        }

        if (signatureAlgorithm == null)
        {
            throw new CryptographicException("Signature algorithm not found in SPKAC.");
        }

        if (signature == null)
        {
            throw new CryptographicException("Signature not found in SPKAC.");
        }

        // The inner decode runs only after the checks above, so encodedInfo is known to exist; its
        // own End throws if the key or challenge is missing.
        publicKeyAndChallenge = new PublicKeyAndChallenge();
        Asn1Codec.Decode(publicKeyAndChallenge, encodedInfo.RawData);
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(Asn1Visitor writer)
    {
        // Emits encodedInfo rather than publicKeyAndChallenge, so the signed bytes are written
        // back exactly as read.
        writer.WriteSequence(new Rebex.Security.Cryptography.Asn1.IAsn1Node[] { encodedInfo, signatureAlgorithm, signature });
    }
}
