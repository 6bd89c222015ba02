namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a base generic container for a block of encoded content identified by its content type.
	/// </summary>
	/// <remarks>
	/// This class represents ASN.1 <b>ContentInfo</b> structure, defined in <i>RFC5652: Cryptographic Message Syntax</i>:
	/// <pre>
	/// ContentInfo ::= SEQUENCE {
	///   contentType ContentType,
	///   content [0] EXPLICIT ANY DEFINED BY contentType OPTIONAL
	/// }
	/// </pre>
	/// </remarks>
	public class ContentInfo
	{
		/// <summary>
		/// The content type is fixed at construction; only the content can be reached through the
		/// other members.
		/// </summary>
		private readonly ObjectIdentifier _contentType;
		private readonly global::ContentData _content;
		/// <summary>
		/// This is a cache for the obsolete Content property. Every member that exposes the
		/// underlying data clears it, so a later Content call copies the data again instead of
		/// returning a snapshot that may be stale.
		/// </summary>
		private byte[] _array;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Rebex.Security.Cryptography.Pkcs.ContentInfo"/> class with a specified byte array.
		/// </summary>
		/// <param name="content">The raw data of content object.</param>
		/// <exception cref="T:System.ArgumentNullException"><i>content</i> is <b>null</b>.</exception>
		public ContentInfo(byte[] content)
			: this(new ObjectIdentifier("1.2.840.113549.1.7.1"), content)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Rebex.Security.Cryptography.Pkcs.ContentInfo"/> class with a specified type and byte array.
		/// </summary>
		/// <param name="contentType">The object type.</param>
		/// <param name="content">The raw data of content object.</param>
		/// <exception cref="T:System.ArgumentNullException"><i>contentType</i> or <i>content</i> is <b>null</b>.</exception>
		public ContentInfo(ObjectIdentifier contentType, byte[] content)
		{
			if (contentType == null)
			{
				throw new System.ArgumentNullException("contentType");
			}
			if (content == null)
			{
				throw new System.ArgumentNullException("content");
			}
			_contentType = contentType;
			// The array is wrapped as content data.
			_content = new global::ContentData(content);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Rebex.Security.Cryptography.Pkcs.ContentInfo"/> class with a specified type and content data.
		/// </summary>
		/// <param name="contentType">The object type.</param>
		/// <param name="content">The content data.</param>
		/// <exception cref="T:System.ArgumentNullException"><i>contentType</i> or <i>content</i> is <b>null</b>.</exception>
		internal ContentInfo(ObjectIdentifier contentType, global::ContentData content)
		{
			if (contentType == null)
			{
				throw new System.ArgumentNullException("contentType");
			}
			if (content == null)
			{
				throw new System.ArgumentNullException("content");
			}
			_contentType = contentType;
			// Unlike the byte[] overload, this takes the given ContentData object as it is, so
			// later changes through that object show up here.
			_content = content;
		}

		internal ContentInfo(global::ChunkedMemoryStream stream)
		{
			_contentType = new ObjectIdentifier("1.2.840.113549.1.7.1");
			_content = new global::ContentData(stream);
		}

		/// <summary>
		/// Empty "data" content, used where an instance is needed before any content exists.
		/// </summary>
		internal ContentInfo()
		{
			_contentType = new ObjectIdentifier("1.2.840.113549.1.7.1");
			_content = new global::ContentData(new byte[0]);
		}

		/// <summary>
		/// Gets the content type.
		/// </summary>
		/// <value>
		/// The <b>ContentType</b> structure.
		/// </value>
		public ObjectIdentifier ContentType => _contentType;

		/// <summary>
		/// Gets the content structure. This property is deprecated, please use <see cref="M:Rebex.Security.Cryptography.Pkcs.ContentInfo.ToArray2"/> instead.
		/// </summary>
		/// <value>
		/// The <b>Content</b> structure.
		/// </value>
		[System.Obsolete("This property has been deprecated. Please use ToArray() method instead.", false)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.ComponentModel.Browsable(false)]
		public byte[] Content
		{
			get
			{
				if (_array == null)
				{
					_array = _content.ToArray();
				}
				return _array;
			}
		}

		/// <summary>
		/// Returns the content of the structure in form of byte array.
		/// </summary>
		/// <returns>The <b>byte[]</b> containing the content data.</returns>
		public byte[] ToArray2() => _content.ToArray();

		/// <summary>
		/// Writes the content of this structure to the given stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		public void WriteTo(System.IO.Stream stream) => _content.WriteTo(stream);

		internal global::IIndexedCollection<byte> GetContentSequence()
		{
			_array = null;
			return _content.GetSequence();
		}

		internal global::ContentData GetContentData()
		{
			_array = null;
			return _content;
		}

		internal void ForEachChunk(System.Action<byte[], int> callback)
		{
			_array = null;
			_content.ForEachChunk(callback);
		}

		/// <summary>
		/// Creates a new, read-only stream that allows access to the contents of this <b>ContentInfo</b> instance.
		/// </summary>
		public System.IO.Stream GetContentStream()
		{
			_array = null;
			return _content.GetStream();
		}
	}
}
