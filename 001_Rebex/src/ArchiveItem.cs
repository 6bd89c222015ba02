/*
 * Defines the abstract contract for one entry in an archive: derived classes supply its metadata,
 * extraction, deletion, password handling and stream access, while this base fills in the
 * FileSystemItem members and a set of convenience overloads. Each concrete overload forwards to
 * one of the abstract core methods, ExtractToDirectory3 or Delete6, with fixed default arguments.
 * Each obsolete overload first converts its legacy enum values. The FileSystemItem timestamp hooks
 * read the abstract nullable timestamp properties, so an implementer provides times in one place.
 */
using System;
using System.ComponentModel;
using System.IO;
using Rebex.IO;
using Rebex.IO.Compression;

public abstract class ArchiveItem : FileSystemItem
{
	public abstract bool IsRootDirectory { get; }

	public abstract bool IsDeleted { get; }

	public abstract bool IsEncrypted { get; }

	public abstract EncryptionAlgorithm EncryptionAlgorithm { get; }

	public abstract ArchiveItemType ItemType { get; }

	public abstract bool IsEmptyDirectory { get; }

	internal abstract string EntryName { get; }

	public abstract DateTime? LastWriteTime { get; set; }

	public abstract DateTime? LastAccessTime { get; set; }

	public abstract DateTime? CreationTime { get; set; }

	public abstract long CompressedLength { get; }

	public abstract CompressionMethod CompressionMethod { get; }

	public abstract long Crc32 { get; }

	public abstract bool CanExtract { get; }

	public abstract string Comment { get; set; }

	public abstract ArchiveOperationResult ExtractToStream(Stream output);

	public abstract byte[] GetBytes();

	public abstract ArchiveOperationResult ExtractToFile(string path);

	public abstract ArchiveOperationResult ExtractToDirectory3(string path, ArchiveMode mode, ActionOnExistingFiles action);

	public abstract ArchiveOperationResult Delete6(ArchiveMode mode, ArchiveAction action);

	public abstract void SetPassword(string password);

	public abstract Stream Open(string password);

	public override bool IsLink => false;

	/// <summary>
	/// Length always throws NotSupportedException, so code that handles archive entries through the
	/// FileSystemItem base must not read it.
	/// </summary>
	public override long Length => throw new NotSupportedException();

	protected override DateTime? GetLastWriteTime() => LastWriteTime;

	protected override DateTime? GetLastAccessTime() => LastAccessTime;

	protected override DateTime? GetCreationTime() => CreationTime;

	public override string ToString() => Path;

	/// <summary>
	/// Defaults to recursive traversal and to throwing when a target file already exists.
	/// </summary>
	public virtual ArchiveOperationResult ExtractToDirectory4(string path) =>
		ExtractToDirectory3(path, ArchiveMode.Recursive, ActionOnExistingFiles.ThrowException);

	/// <summary>
	/// The Obsolete error flag is true, so any call fails to compile; the legacy traversal mode
	/// goes through ArgumentValidator2.ConvertFileMode, while copyMode is cast by its numeric
	/// value.
	/// </summary>
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use ExtractToDirectory(string, Rebex.IO.TraversalMode, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	public virtual ArchiveOperationResult ExtractToDirectory2(string path, LegacyTraversalMode mode, LegacyActionOnExisting copyMode) =>
		ExtractToDirectory3(path, ArgumentValidator2.ConvertFileMode(mode), (ActionOnExistingFiles)copyMode);

	/// <summary>
	/// Deletes just this item, non-recursively, with ArchiveAction.Auto.
	/// </summary>
	public virtual ArchiveOperationResult Delete7() => Delete6(ArchiveMode.NonRecursive, ArchiveAction.Auto);

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.TraversalMode) method instead.", true)]
	public virtual ArchiveOperationResult Delete5(LegacyTraversalMode mode) =>
		Delete6(ArgumentValidator2.ConvertFileMode(mode), ArchiveAction.Auto);

	public virtual ArchiveOperationResult Delete3(ArchiveAction action) => Delete6(ArchiveMode.NonRecursive, action);

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	public virtual ArchiveOperationResult Delete4(LegacyTraversalMode mode, ArchiveAction action) =>
		Delete6(ArgumentValidator2.ConvertFileMode(mode), action);

	/// <summary>
	/// Passes a null password; how null is treated is left to the implementation.
	/// </summary>
	public virtual Stream Open() => Open((string)null);

	protected ArchiveItem()
	{
	}
}
