using System;

internal class GcmEncryptor : GcmTransformBase, IDecryptor, IBlockTransform, IDisposable
{
	#region Public methods

	/// <summary>
	/// Initializes a new instance of the <see cref="GcmEncryptor"/> class.
	/// </summary>
	/// <param name="contentEncryptionKey">The content encryption key.</param>
	public GcmEncryptor(byte[] contentEncryptionKey)
		: base(contentEncryptionKey, GcmTransformBase.TransformMode.Encrypt)
	{
	}

	/// <summary>
	/// Appends the authentication tag to the already-encrypted data.
	/// </summary>
	/// <param name="buffer">An array of <see cref="T:System.Byte"/> that represents the buffer to which the authentication tag is appended.</param>
	/// <param name="offset">The offset into buffer at which the authentication tag will be appended.</param>
	/// <returns>The number of bytes appended to <paramref name="buffer"/>.</returns>
	public int ProcessFinal(byte[] buffer, int offset)
	{
		// buffer needs tag.Length free bytes starting at offset. Otherwise Array.Copy throws an
		// ArgumentException and nothing is written.
		byte[] tag = GetAuthenticationTag();
		Array.Copy(tag, 0, buffer, offset, tag.Length);

		return tag.Length;
	}

	#endregion Public methods
}
