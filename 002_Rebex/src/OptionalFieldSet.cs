using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// SEQUENCE of optional fields tagged [0] to [5]; every one may be absent, and Validate checks
/// nothing.
/// </summary>
internal class OptionalFieldSet : IAsn1Node
{
    // Fields
    private VersionField header;
    private BooleanValue fieldOne;
    private BooleanValue fieldTwo;
    private SignatureValue selector;
    private BooleanValue fieldFour;
    private BooleanValue fieldFive;

    // Properties
    public VersionField Header
    {
        get
        {
            return this.header;
        }
    }

    /// <summary>
    /// Missing booleans read as false, so absent and explicitly false cannot be told apart.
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

    public SessionFlags Selector
    {
        get
        {
            if (this.selector == null)
            {
                // An absent selector yields the zero value of SessionFlags.
                return default(SessionFlags);
            }
            // The integer is cast straight to the flags type; bits with no named member are kept.
            return (SessionFlags)this.selector.ToInt32();
        }
    }

    // Methods
    void IAsn1Node.AddChildNodes(Asn1Type type, bool tagged, int tag)
    {
        Asn1Helper.Validate(Asn1Type.Sequence, type, tagged);
    }

    IAsn1Node IAsn1Node.AddChildNode(Asn1Type type, bool tagged, int tag)
    {
        switch (tag)
        {
            // Tags 65536 to 65541 are context-specific [0] to [5]; each child is wrapped so its
            // explicit tag number matches the field's slot.
            case 65536:
                this.header = new VersionField();
                return new TaggedContentNode(this.header, 0);

            case 65537:
                this.fieldOne = new BooleanValue();
                return new TaggedContentNode(this.fieldOne, 1);

            case 65538:
                this.fieldTwo = new BooleanValue();
                return new TaggedContentNode(this.fieldTwo, 2);

            case 65539:
                this.selector = new SignatureValue();
                return new TaggedContentNode(this.selector, 3);

            case 65540:
                this.fieldFour = new BooleanValue();
                return new TaggedContentNode(this.fieldFour, 4);

            case 65541:
                this.fieldFive = new BooleanValue();
                return new TaggedContentNode(this.fieldFive, 5);
        }
        // Unknown tags return null and so are not kept.
        return null;
    }

    void IAsn1Node.AddChildValue(byte[] data, int startIndex, int length)
    {
    }

    void IAsn1Node.Validate()
    {
    }

    void IAsn1Node.WriteData(AsnWriter writer)
    {
        // Fields are written in ascending tag order and only when present, matching the order they
        // are read in.
        if (this.header != null)
        {
            writer.WriteChildNode(0, this.header);
        }
        if (this.fieldOne != null)
        {
            writer.WriteChildNode(1, this.fieldOne);
        }
        if (this.fieldTwo != null)
        {
            writer.WriteChildNode(2, this.fieldTwo);
        }
        if (this.selector != null)
        {
            writer.WriteChildNode(3, this.selector);
        }
        if (this.fieldFour != null)
        {
            writer.WriteChildNode(4, this.fieldFour);
        }
        if (this.fieldFive != null)
        {
            writer.WriteChildNode(5, this.fieldFive);
        }
    }
}
