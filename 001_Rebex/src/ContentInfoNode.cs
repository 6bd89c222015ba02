/// <summary>
/// Maps a content info structure to and from the ASN.1 codec: a content type OID followed by
/// optional content under an explicit [0] tag. A node is either built from a ContentInfo or filled
/// during decoding through GetChild, and Accept writes the content only when it is present.
/// </summary>
internal class ContentInfoNode :  Rebex.Security.Cryptography.Asn1.IAsn1Node
{
	private DerOid contentType;

	private ContentData content;

	public ContentInfoNode()
	{
	}

	public ContentInfoNode(Rebex.Security.Cryptography.Pkcs.ContentInfo contentInfo, bool omitContent)
	{
		// A null content info yields a node with the 1.2.840.113549.1.7.1 type and no content.
		if (contentInfo == null)
		{
			contentType = new DerOid("1.2.840.113549.1.7.1");
			return;
		}
		contentType = new DerOid(contentInfo.ContentType);
		// With omitContent set the content stays null, so Accept writes only the type.
		if (!omitContent)
		{
			content = contentInfo.GetContentData();
		}
	}

	public DerOid ContentType => contentType;

	public ContentData GetContent()
	{
		return content;
	}

	public void SetContent(ContentData value)
	{
		content = value;
	}

	public ContentInfoNode Clone()
	{
		ContentInfoNode clone = new ContentInfoNode();
		// The type object is shared by both nodes, while the content is cloned.
		clone.contentType = contentType;
		if (content != null)
		{
			clone.content = content.Clone();
		}
		return clone;
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Codec.CheckType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
	}

	Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.GetChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int index)
	{
		// Index 0 is always taken as the content type; any other child is kept only when it is
		// [0]-tagged.
		if (index != 0)
		{
			// The codec passes the [0] context-tagged child with its tag as the type. The proxy
			// takes off and puts back the EXPLICIT [0] wrapper around the content.
			if (type == Rebex.Security.Cryptography.Asn1.Asn1Type.Context0)
			{
				content = new ContentData();
				return new Asn1NodeProxy(content, 0);
			}
			return null;
		}
		contentType = new DerOid();
		return contentType;
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.End()
	{
		if (contentType == null)
		{
			throw new System.Security.Cryptography.CryptographicException("Content info does not contain a type.");
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(Asn1Visitor visitor)
	{
		if (content == null)
		{
			visitor.WriteSequence(contentType);
		}
		else
		{
			visitor.WriteSequence(contentType, new Asn1NodeProxy(content, 0));
		}
	}
}
