using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using System;
using System.Security.Cryptography;

/// <summary>
/// ASN.1 node for a signed public-key-and-challenge request; Validate requires version, subject and
/// public key, while the attribute set is optional.
/// </summary>
internal class SignedPublicKeyAndChallenge : IAsn1Node
{
    // Fields
    private Asn1Integer version;
    private DistinguishedNameValue subject;
    private PublicKeyInfo publicKey;
    private CryptographicAttributeCollection attributes = new CryptographicAttributeCollection();

    // Methods
    internal SignedPublicKeyAndChallenge()
    {
        // Version defaults to 0 so a newly built request can be written without setting it.
        this.version = new Asn1Integer(0);
    }

    // Properties
    public DistinguishedName Subject
    {
        get
        {
            // Throws if the subject was never set or was cleared by assigning null.
            return this.subject.Value;
        }
        set
        {
            if (value == null)
            {
                this.subject = null;
                return;
            }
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

    void IAsn1Node.AddChildNodes(Asn1Type type, bool tagged, int tag)
    {
        // Only a universal, untagged SEQUENCE is accepted as the enclosing type.
        Asn1Helper.Validate(Asn1Type.Sequence, type, tagged);
    }

    IAsn1Node IAsn1Node.AddChildNode(Asn1Type type, bool tagged, int tag)
    {
        switch (tag)
        {
            case 0:
                this.version = new Asn1Integer();
                return this.version;

            case 1:
                this.subject = new DistinguishedNameValue();
                return this.subject;

            case 2:
                this.publicKey = new PublicKeyInfo();
                return this.publicKey;

            // Tag 65536 is the context-specific [0] attribute set; it fills the shared attributes
            // collection rather than a new one.
            case 65536:
                return new AttributeSetWrapper(this.attributes, 0, Asn1Type.Set);
        }
        // Unknown tags return null and so are not kept.
        return null;
    }

    void IAsn1Node.AddChildValue(byte[] data, int startIndex, int length)
    {
    }

    void IAsn1Node.Validate()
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
        // Child validation runs only after all three required parts are known to be present, so
        // these calls never see a null public key.
        this.publicKey.Validate();
        this.attributes.Validate();
    }

    void IAsn1Node.WriteData(AsnWriter writer)
    {
        // An empty attribute collection is left out of the output entirely instead of being
        // written as an empty [0] set.
        if (this.attributes.Count == 0)
        {
            writer.WriteChildNodes(new IAsn1Node[] { this.version, this.subject, this.publicKey });
            return;
        }
        writer.WriteChildNodes(new IAsn1Node[] { this.version, this.subject, this.publicKey, new AttributeSetWrapper(this.attributes, 0, Asn1Type.Set) });
    }
}
