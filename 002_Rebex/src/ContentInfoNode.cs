/*
 * Reads and writes a SEQUENCE of a content-type OID followed by optional content. Built from a
 * ContentInfo, it takes the type and, unless detached, the content data; with no ContentInfo it
 * uses the data OID and no content. When decoding, CreateChild fills the type and content and
 * Complete requires the type. Save writes the content only when it is present.
 */
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class ContentInfoNode : IAsn1Node
{
    private AsnCodec _contentType;
    private ContentData _content;

    public ContentInfoNode()
    {
    }

    public ContentInfoNode(ContentInfo contentInfo, bool detached)
    {
        if (contentInfo == null)
        {
            _contentType = new AsnCodec("1.2.840.113549.1.7.1");
            return;
        }

        _contentType = new AsnCodec(contentInfo.ContentType);

        if (!detached)
            _content = contentInfo.GetContentData();
    }

    public AsnCodec ContentType
    {
        get { return _contentType; }
    }

    public ContentData GetContent()
    {
        return _content;
    }

    public void SetContent(ContentData content)
    {
        _content = content;
    }

    /// <summary>
    /// The content type object is shared with the clone, while the content data is cloned.
    /// </summary>
    public ContentInfoNode Clone()
    {
        var clone = new ContentInfoNode();
        clone._contentType = _contentType;

        if (_content != null)
            clone._content = _content.Clone();

        return clone;
    }

    void IAsn1Node.Initialize(Asn1Type type, bool isConstructed, int length)
    {
        Asn1Helper.CheckType(Asn1Type.Sequence, type, isConstructed);
    }

    IAsn1Node IAsn1Node.CreateChild(Asn1Type type, bool isConstructed, int index)
    {
        if (index == 0)
        {
            _contentType = new AsnCodec();
            return _contentType;
        }

        // The child at index 65536 carries the content; it is decoded into a new ContentData
        // through a TaggedContentNode.
        if (index == 65536)
        {
            _content = new ContentData();
            return new TaggedContentNode(_content, 0);
        }

        return null;
    }

    void IAsn1Node.SetValue(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Complete()
    {
        if (_contentType == null)
            throw new System.Security.Cryptography.CryptographicException("Content info does not contain a type.");
    }

    void IAsn1Node.Save(AsnWriter writer)
    {
        if (_content == null)
        {
            writer.WriteSequence(new IAsn1Node[] { _contentType });
            return;
        }

        writer.WriteSequence(new IAsn1Node[] { _contentType, new TaggedContentNode(_content, 0) });
    }
}
