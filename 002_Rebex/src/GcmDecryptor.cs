using System;
using System.Security.Cryptography;

internal class GcmDecryptor : GcmTransformBase, IEncryptor, IBlockTransform, IDisposable
{
	#region Public methods

	/// <summary>
	/// Initializes a new instance of the <see cref="GcmDecryptor"/> class.
	/// </summary>
	/// <param name="contentEncryptionKey">The content encryption key.</param>
	public GcmDecryptor(byte[] contentEncryptionKey)
		: base(contentEncryptionKey, GcmTransformBase.TransformMode.Decrypt)
	{
	}

	/// <summary>
	/// Sets the authentication tag that is used for decryption of the data.
	/// </summary>
	/// <param name="buffer">An input byte array containing the authentication tag.</param>
	/// <param name="offset">The offset into buffer at which to begin using bytes for authentication tag.</param>
	/// <param name="count">The number of bytes to be used for authentication.</param>
	public void ProcessBlock(byte[] buffer, int offset, int count)
	{
		ArgumentValidator.ValidateInputRange(buffer, nameof(buffer), offset, nameof(offset), count, nameof(count));

		// Only a tag of exactly 16 bytes is accepted. Every other length is rejected before
		// anything is stored.
		if (count != 16)
			throw new ArgumentException("Authentication tag must be exactly " + 16.ToString() + " bytes long.");

		authenticationTag = new DataBuffer<byte>(buffer, offset, count).ToArray();
	}

	#endregion Public methods

	#region Protected methods

	/// <summary>
	/// Checks that the authentication tag has been set.
	/// </summary>
	protected override void ValidateState()
	{
		// The base checks run first. After that, processing cannot start until ProcessBlock has
		// supplied the expected tag.
		base.ValidateState();

		if (authenticationTag == null)
			throw new InvalidOperationException("Authentication tag is not set.");
	}

	/// <summary>
	/// Compares the computed authentication tag with the one that has been set.
	/// </summary>
	protected override void VerifyTag()
	{
		byte[] tag = GetAuthenticationTag();

		// The comparison covers the computed tag's length. Any difference throws a
		// CryptographicException rather than returning a result.
		if (!BufferUtil.AreEqual(tag, 0, authenticationTag, 0, tag.Length))
			throw new CryptographicException("Authentication tag check failed.");
	}

	#endregion Protected methods

	#region Private fields

	byte[] authenticationTag;

	#endregion Private fields
}
