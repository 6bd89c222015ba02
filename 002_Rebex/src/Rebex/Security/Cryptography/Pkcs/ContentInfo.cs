/*
 * Public holder of a content-type OID and its content, kept as ContentData built from a byte
 * array, a ChunkedMemoryStream or an empty array. The public constructors reject null arguments,
 * and the type defaults to the data OID. Content can be read as an array, copied to a stream,
 * opened as a stream or walked in segments. The obsolete Content property caches one array, and
 * the accessors that hand out the underlying data, its segments or a stream clear that cache so
 * the next Content read rebuilds it.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace Rebex.Security.Cryptography.Pkcs
{
    public class ContentInfo
    {
        private const string DataOid = "1.2.840.113549.1.7.1";

        private readonly ObjectIdentifier _contentType;
        private readonly global::ContentData _content;
        /// <summary>
        /// Cache for the obsolete Content property; null means it has not been built yet or has
        /// been invalidated.
        /// </summary>
        private byte[] _array;

        public ContentInfo(byte[] content)
            : this(new ObjectIdentifier(DataOid), content)
        {
        }

        public ContentInfo(ObjectIdentifier contentType, byte[] content)
        {
            if (contentType == null)
                throw new ArgumentNullException("contentType");
            if (content == null)
                throw new ArgumentNullException("content");

            _contentType = contentType;
            _content = new global::ContentData(content);
        }

        internal ContentInfo(ObjectIdentifier contentType, global::ContentData content)
        {
            if (contentType == null)
                throw new ArgumentNullException("contentType");
            if (content == null)
                throw new ArgumentNullException("content");

            _contentType = contentType;
            _content = content;
        }

        /// <summary>
        /// Chunked content always gets the data OID.
        /// </summary>
        internal ContentInfo(global::ChunkedMemoryStream content)
        {
            _contentType = new ObjectIdentifier(DataOid);
            _content = new global::ContentData(content);
        }

        internal ContentInfo()
        {
            _contentType = new ObjectIdentifier(DataOid);
            _content = new global::ContentData(new byte[0]);
        }

        public ObjectIdentifier ContentType
        {
            get { return _contentType; }
        }

        [Obsolete("This property has been deprecated. Please use ToArray() method instead.", false)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public byte[] Content
        {
            get
            {
                // Built once, so repeated reads of Content return the same array until one of the
                // accessors below clears it.
                if (_array == null)
                    _array = _content.ToArray();

                return _array;
            }
        }

        public byte[] ToArray2()
        {
            return _content.ToArray();
        }

        public void CopyContentTo(Stream output)
        {
            _content.WriteTo(output);
        }

        internal global::IIndexedSource<byte> GetContentSegments()
        {
            // Cleared because the caller gains access to the underlying content, and the cached
            // array could otherwise go stale.
            _array = null;
            return _content.GetSegments();
        }

        internal global::ContentData GetContentData()
        {
            _array = null;
            return _content;
        }

        internal void ForEachSegment(Action<byte[], int> action)
        {
            _array = null;
            _content.ForEach(action);
        }

        public Stream OpenContentStream()
        {
            _array = null;
            return _content.OpenStream();
        }
    }
}
