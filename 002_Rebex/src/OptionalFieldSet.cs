/*
 * Decodes and re-encodes an ASN.1 SEQUENCE of up to six optional context-tagged fields: a header
 * set at [0], booleans at [1], [2], [4] and [5], and a bit string at [3]. During decoding,
 * GetChild allocates the field for each element and returns a wrapper carrying that field's tag
 * number. ReadValue and End do nothing, so any field may be absent. Accept writes only the fields
 * that are present, in tag order, and the properties report absent fields as false or as default
 * flags.
 */
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

internal class OptionalFieldSet : IAsn1Node
{
    // Fields
    private Asn1SetContainer header;
    /// <summary>
    /// Each field stays null until its tagged element is read, and a null field is left out of the
    /// output.
    /// </summary>
    private BooleanValue fieldOne;
    private BooleanValue fieldTwo;
    private BitStringValue selector;
    private BooleanValue fieldFour;
    private BooleanValue fieldFive;

    // Properties
    public Asn1SetContainer Header
    {
        get
        {
            return this.header;
        }
    }

    /// <summary>
    /// Like the other Has properties, this returns false both when the element is absent and when
    /// it holds false, so the two cases look the same here.
    /// </summary>
    public bool HasFieldOne
    {
        get
        {
            if (this.fieldOne == null)
            {
                return false;
            }
            return this.fieldOne.GetValue();
        }
    }

    public bool HasFieldTwo
    {
        get
        {
            if (this.fieldTwo == null)
            {
                return false;
            }
            return this.fieldTwo.GetValue();
        }
    }

    public bool HasFieldFour
    {
        get
        {
            if (this.fieldFour == null)
            {
                return false;
            }
            return this.fieldFour.GetValue();
        }
    }

    public bool HasFieldFive
    {
        get
        {
            if (this.fieldFive == null)
            {
                return false;
            }
            return this.fieldFive.GetValue();
        }
    }

    /// <summary>
    /// The bit string is read as an Int32 and cast straight to SessionFlags; with no [3] element
    /// the result is the enum's zero value.
    /// </summary>
    public SessionFlags Selector
    {
        get
        {
            if (this.selector == null)
            {
                return default(SessionFlags);
            }
            return (SessionFlags)this.selector.ToInt32();
        }
    }

    // Methods
    void IAsn1Node.Begin(Asn1Type type, bool tagged, int tag)
    {
        Asn1Codec.CheckType(Asn1Type.Sequence, type, tagged);
    }

    IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool tagged, int tag)
    {
        // Case values are formed by OR-ing the tag number into Context0, so the element's type
        // alone picks the slot and the tag argument is unused. A repeated element replaces the
        // earlier field, and an unmatched type yields null.
        switch (type)
        {
            // Context-specific [0] to [5]; each child is wrapped so its tag number matches the
            // field's slot. [0] tags a CHOICE, so it is explicit; [1] to [5] are implicit (RFC 5280
            // section 5.2.5).
            case Asn1Type.Context0:
                this.header = new Asn1SetContainer();
                return new Asn1NodeProxy(this.header, 0);

            case (Asn1Type)((int)Asn1Type.Context0 | 1):
                this.fieldOne = new BooleanValue();
                return new AttributeSetWrapper(this.fieldOne, 1, Asn1Type.Boolean);

            case (Asn1Type)((int)Asn1Type.Context0 | 2):
                this.fieldTwo = new BooleanValue();
                return new AttributeSetWrapper(this.fieldTwo, 2, Asn1Type.Boolean);

            case (Asn1Type)((int)Asn1Type.Context0 | 3):
                this.selector = new BitStringValue();
                return new AttributeSetWrapper(this.selector, 3, Asn1Type.BitString);

            case (Asn1Type)((int)Asn1Type.Context0 | 4):
                this.fieldFour = new BooleanValue();
                return new AttributeSetWrapper(this.fieldFour, 4, Asn1Type.Boolean);

            case (Asn1Type)((int)Asn1Type.Context0 | 5):
                this.fieldFive = new BooleanValue();
                return new AttributeSetWrapper(this.fieldFive, 5, Asn1Type.Boolean);
        }
        return null;
    }

    void IAsn1Node.ReadValue(byte[] data, int startIndex, int length)
    {
    }

    /// <summary>
    /// Nothing is validated here, so a SEQUENCE with none of the six elements decodes to all-absent
    /// fields.
    /// </summary>
    void IAsn1Node.End()
    {
    }

    void IAsn1Node.Accept(Asn1Visitor writer)
    {
        // New wrappers are built on each write with the same tag numbers GetChild used, and the
        // add order fixes the output as [0] through [5] whatever order the input had.
        var children = new List<IAsn1Node>();
        if (this.header != null)
        {
            children.Add(new Asn1NodeProxy(this.header, 0));
        }
        if (this.fieldOne != null)
        {
            children.Add(new AttributeSetWrapper(this.fieldOne, 1, Asn1Type.Boolean));
        }
        if (this.fieldTwo != null)
        {
            children.Add(new AttributeSetWrapper(this.fieldTwo, 2, Asn1Type.Boolean));
        }
        if (this.selector != null)
        {
            children.Add(new AttributeSetWrapper(this.selector, 3, Asn1Type.BitString));
        }
        if (this.fieldFour != null)
        {
            children.Add(new AttributeSetWrapper(this.fieldFour, 4, Asn1Type.Boolean));
        }
        if (this.fieldFive != null)
        {
            children.Add(new AttributeSetWrapper(this.fieldFive, 5, Asn1Type.Boolean));
        }
        writer.WriteSequence(children.ToArray());
    }
}
