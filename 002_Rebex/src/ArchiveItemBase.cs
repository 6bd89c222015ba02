using System;
using System.ComponentModel;
using System.IO;

using Rebex.IO;
using Rebex.IO.Compression;

/// <summary>
/// Represents item (file or directory) in a compressed file.
/// </summary>
public abstract class ArchiveItemBase : FileSystemItem
{
	#region Public properties

	/// <summary>
	/// Gets a value indicating whether the object refers
	/// to a root directory.
	/// </summary>
	public abstract bool IsRootDirectory { get; }

	/// <summary>
	/// Gets a value indicating whether the object represents a
	/// deleted directory or file.
	/// </summary>
	public abstract bool IsDeleted { get; }

	/// <summary>
	/// Gets a value indicating whether the internal raw data of
	/// this item is encrypted.
	/// </summary>
	/// 
	/// <value><c>True</c> if the archive item is encrypted otherwise <c>False</c>.</value>
	/// 
	public abstract bool IsEncrypted { get; }

	/// <summary>
	/// Gets a value indicating the encryption algorithm that was used to encrypt
	/// the item.
	/// </summary>
	///
	public abstract EncryptionAlgorithm EncryptionAlgorithm	{ get; }
	
	/// <summary>
	/// Gets a value indicating whether the item is a directory,
	/// file or link.
	/// </summary>
	/// 
	/// <value>
	/// A value specifying the type of an item; the item can be either a directory,
	/// a file or a link.</value>
	///
	public abstract ArchiveItemType ItemType { get; }

	/// <summary>
	/// Determines whether a directory is empty or not.
	/// </summary>
	/// 
	/// <value><c>True</c> if the directory is empty otherwise <c>False</c>.</value>
	///
	public abstract bool IsEmptyDirectory { get; }

	/// <summary>
	/// Key for name lookup in ZipItemListBase and for ordering items of the same type in
	/// ComparerHelpers.
	/// </summary>
	internal abstract string EntryName { get; }

	/// <summary>
	/// Gets or sets the date and time that the item was last written to or modified.
	/// </summary>
	///
	public abstract DateTime? LastWriteTime { get; set; }

	/// <summary>
	/// Gets or sets the date and time that the item was last accessed.
	/// </summary>
	///
	public abstract DateTime? LastAccessTime { get; set; }

	/// <summary>
	/// Gets or sets the date and time that the item was created.
	/// </summary>
	///
	public abstract DateTime? CreationTime { get; set; }
	#endregion

	#region Public properties (non-FileSystemItem members)

	/// <summary>
	/// Gets a compressed item size (in bytes).
	/// </summary>
	/// 
	/// <value>
	/// Size of the item in compressed form (in bytes).
	/// This does not correspond to the size of the file.</value>
	///
	public abstract long CompressedLength { get; }

	/// <summary>
	/// Gets a value indicating the compression method that was
	/// used to compress the item.
	/// </summary>
	///
	public abstract CompressionMethod CompressionMethod { get; }

	/// <summary>
	/// Gets a checksum (a <b>CRC32</b> value) of an item.
	/// </summary>
	///
	public abstract long Crc32 { get; }

	/// <summary>
	/// Determines whether the item can be extracted.
	/// </summary>
	/// 
	/// <value><c>True</c> if the item can be extracted otherwise <c>False</c>.</value>
	///
	public abstract bool CanExtract	{ get; }

	/// <summary>
	/// Gets or sets the comment of the item.
	/// </summary>
	///
	public abstract string Comment { get; set; }

	#endregion

	#region Public methods

	#region Extract

	/// <summary>
	/// Extracts the item to the specified stream.
	/// </summary>
	/// 
	/// <param name="destinationStream">
	/// The stream to which the content of the item will be written to.</param>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the extract operation.</returns>
	///
	public abstract ArchiveOperationResult ExtractToStream(Stream destinationStream);

	/// <summary>
	/// Extracts the file and returns its content as a byte array.
	/// </summary>
	/// 
	/// <returns>
	/// A <b>Byte</b> array containing extracted content of the file.</returns>
	///
	public abstract byte[] GetBytes();

	/// <summary>
	/// Extracts the archive item to the path on a disk specified by <em>destinationPath</em> argument.
	/// </summary>
	/// 
	/// <param name="destinationPath">
	/// A destination file system path that specify where the file system item will be extracted.</param>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the extract operation.</returns>
	///
	public abstract ArchiveOperationResult ExtractToFile(string destinationPath);

	#endregion

	#region ExtractToDirectory

	/// <summary>
	/// Extracts the specified item to the directory specified
	/// by <em>destinationPath</em> argument.
	/// </summary>
	/// 
	/// <param name="destinationPath">
	/// Path to destination directory into which the item will be extracted.</param>
	/// 
	/// <param name="mode">Traversal mode.</param>
	/// 
	/// <param name="action">Action to take on existing files.</param>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the extraction operation.</returns>
	/// 
	public abstract ArchiveOperationResult ExtractToDirectory3(string destinationPath, TransferMode mode, ListingFormat action);

	/// <summary>
	/// Extracts the specified item to the directory specified
	/// by <em>destinationPath</em> argument.
	/// </summary>
	/// 
	/// <param name="destinationPath">
	/// Path to destination directory into which the item will be extracted.</param>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the extraction operation.</returns>
	/// 
	public virtual ArchiveOperationResult ExtractToDirectory4(string destinationPath)
	{
		// Defaults to recursive traversal and to throwing when a target file already exists.
		return ExtractToDirectory3(destinationPath, TransferMode.Recursive, ListingFormat.ThrowException);
	}

	/// <summary>
	/// With the error flag set, any call in source fails to compile. The Browsable and
	/// EditorBrowsable attributes hide it from designers and IntelliSense.
	/// </summary>
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use ExtractToDirectory(string, Rebex.IO.TraversalMode, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	public virtual ArchiveOperationResult ExtractToDirectory2(string destinationPath, LegacyTraversalMode mode, LegacyActionOnExisting action)
	{
		// The legacy action is cast by its numeric value, so ListingFormat members must keep the
		// same numbers as LegacyActionOnExisting.
		return ExtractToDirectory3(destinationPath, EnumValidator.MapOperationMode(mode), (ListingFormat)action);
	}
	#endregion

	#region Delete

	/// <summary>
	/// Deletes this item.
	/// </summary>
	/// 
	/// <param name="mode">Traversal mode.</param>
	/// 
	/// <param name="saveAction">
	/// A Save Action instance.
	/// </param>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the delete operation.</returns>
	///
	public abstract ArchiveOperationResult Delete12(TransferMode mode, AccessMode3 saveAction);

	/// <summary>
	/// Deletes this item.
	/// </summary>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the delete operation.</returns>
	///
	public virtual ArchiveOperationResult Delete13()
	{
		// Defaults to non-recursive deletion with save action Level0.
		return Delete12(TransferMode.NonRecursive, AccessMode3.Level0);
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.TraversalMode) method instead.", true)]
	public virtual ArchiveOperationResult Delete11(LegacyTraversalMode mode)
	{
		// Legacy traversal values are translated by EnumValidator, not cast, unlike the action in
		// ExtractToDirectory2.
		return Delete12(EnumValidator.MapOperationMode(mode), AccessMode3.Level0);
	}

	/// <summary>
	/// Deletes this item.
	/// </summary>
	/// 
	/// <param name="saveAction">
	/// A Save Action instance.
	/// </param>
	/// 
	/// <returns>
	/// An instance of the <see cref="ArchiveOperationResult"/> class that contains
	/// information obtained from the delete operation.</returns>
	///
	public virtual ArchiveOperationResult Delete9(AccessMode3 saveAction)
	{
		// Only the save action varies here; traversal stays non-recursive.
		return Delete12(TransferMode.NonRecursive, saveAction);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	public virtual ArchiveOperationResult Delete10(LegacyTraversalMode mode, AccessMode3 saveAction)
	{
		// Same mapping as Delete11, but the caller chooses the save action.
		return Delete12(EnumValidator.MapOperationMode(mode), saveAction);
	}
	#endregion

	#region Read

	/// <summary>
	/// Sets the password used to read an encrypted item.
	/// </summary>
	///
	/// <param name="password">The password.</param>
	///
	public abstract void SetPassword(string password);

	/// <summary>
	/// Opens the item as a stream for reading.
	/// </summary>
	///
	/// <returns>
	/// A readable stream of type <b>System.IO.Stream</b> that contains extracted content of the item.</returns>
	///
	public virtual Stream OpenStream()
	{
		// The cast pins the call to the string overload; null means no password is supplied.
		return OpenStream((string)null);
	}

	/// <summary>
	/// Opens the item as a stream for reading.
	/// </summary>
	///
	/// <param name="sourcePassword">
	/// The password used while opening a password protected item.</param>
	/// 
	/// <returns>
	/// A readable stream of type <b>System.IO.Stream</b> that contains extracted content of the item.</returns>
	///
	public abstract Stream OpenStream(string sourcePassword);

	#endregion

	#endregion

	#region public override methods

	/// <summary>
	/// Indicates whether an archive item is a link.
	/// </summary>
	/// 
	/// <value>Always <c>False</c>.</value>
	/// 
	public override bool IsLink
	{
		// Archive items are never reported as links here, even when ItemType is Link.
		get { return false; }
	}

	/// <summary>
	/// Not supported for archive items.
	/// </summary>
	/// 
	/// <exception cref="System.NotSupportedException">Always thrown.</exception>
	///
	public override long Length
	{
		// The uncompressed size is not available through this base property; only CompressedLength
		// is exposed by this class.
		get { throw new NotSupportedException(); }
	}

	/// <summary>
	/// The base-class time getters forward to the abstract properties, so derived items implement
	/// the times once.
	/// </summary>
	protected override DateTime? GetLastWriteTime()
	{
		return LastWriteTime;
	}

	protected override DateTime? GetLastAccessTime()
	{
		return LastAccessTime;
	}

	protected override DateTime? GetCreationTime()
	{
		return CreationTime;
	}

	/// <summary>
	/// Returns the path of the item.
	/// </summary>
	///
	public override string ToString()
	{
		// Items display as their path in debuggers and string formatting.
		return this.Path;
	}

	#endregion
}
