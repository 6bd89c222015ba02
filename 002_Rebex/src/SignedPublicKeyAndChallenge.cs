/*
 * Decodes and encodes a request SEQUENCE of version, subject name, public key info and a [0]
 * attribute set. Decoding runs Begin, then GetChild for each element, then End, which throws when
 * the version, subject or public key is missing. Accept writes all four in that fixed order. The
 * attribute collection is created once with the object and shared by decoding, the Attributes
 * property and encoding.
 */
using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using System;
using System.Security.Cryptography;

internal class SignedPublicKeyAndChallenge : IAsn1Node
{
    // Fields
    private IntegerValue version;
    private DistinguishedNameValue subject;
    private PublicKeyInfo publicKey;
    private CryptographicAttributeCollection attributes = new CryptographicAttributeCollection();

    // Methods
    internal SignedPublicKeyAndChallenge()
    {
        // A new request starts at version 0 with no subject or key; the Subject and PublicKey
        // setters supply those before encoding.
        this.version = new IntegerValue(0);
    }

    // Properties
    public DistinguishedName Subject
    {
        get
        {
            return this.subject.Value;
        }
        set
        {
            if (value == null)
            {
                this.subject = null;
                return;
            }
            // Each set wraps the name in a new DistinguishedNameValue; null clears the stored
            // subject.
            this.subject = new DistinguishedNameValue(value);
        }
    }

    public CryptographicAttributeCollection Attributes
    {
        get
        {
            return this.attributes;
        }
    }

    public PublicKeyInfo PublicKey
    {
        get
        {
            return this.publicKey;
        }
        set
        {
            this.publicKey = value;
        }
    }

    void IAsn1Node.Begin(Asn1Type type, bool tagged, int tag)
    {
        Asn1Codec.CheckType(Asn1Type.Sequence, type, tagged);
    }

    IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool tagged, int tag)
    {
        // The context-specific [0] attribute set fills the shared attributes collection rather
        // than a new one; the collection reads and writes its [0] tag itself.
        if (type == Asn1Type.Context0)
        {
            return this.attributes;
        }
        // The Context0 check runs before this switch, so the attribute set is matched by type. The
        // other elements are picked by tag 0 to 2, and an unmatched one returns null.
        switch (tag)
        {
            case 0:
                this.version = new IntegerValue();
                return this.version;

            case 1:
                this.subject = new DistinguishedNameValue();
                return this.subject;

            case 2:
                this.publicKey = new PublicKeyInfo();
                return this.publicKey;
        }
        return null;
    }

    void IAsn1Node.ReadValue(byte[] data, int startIndex, int length)
    {
    }

    /// <summary>
    /// Only the three required fields are checked. The attribute collection is assigned once at
    /// construction and never reassigned, so it needs no check.
    /// </summary>
    void IAsn1Node.End()
    {
        if (this.version == null)
        {
            throw new CryptographicException("Version not found in public key and challenge.");
        }
        if (this.subject == null)
        {
            throw new CryptographicException("Subject not found in public key and challenge.");
        }
        if (this.publicKey == null)
        {
            throw new CryptographicException("Public key info not found in public key and challenge.");
        }
    }

    void IAsn1Node.Accept(Asn1Visitor writer)
    {
        // The [0] attribute set is written even when empty: it is not OPTIONAL (RFC 2986 section
        // 4.1), and readers reject a request without it.
        writer.WriteSequence(new IAsn1Node[] { this.version, this.subject, this.publicKey, this.attributes });
    }
}
