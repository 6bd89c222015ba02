/// <summary>
/// Holds the fixed English error texts for ZIP archive operations as compile-time string constants,
/// so every caller shares one wording per failure. The class holds no state; it is sealed and its
/// only constructor is private, so it is used only through its constant names. Some texts hold a
/// {0} placeholder and must go through a formatting call such as string.Format with one argument;
/// the rest are used as written.
/// </summary>
internal sealed class ArchiveMessages
{
	/// <summary>
	/// Used once the archive object is disposed; its wording names ZipArchive as the disposed type.
	/// </summary>
	public const string ObjectDisposedMessage = "ZipArchive object was already disposed.";
	/// <summary>
	/// The general busy text; the next three entries and SetPropertyPendingMessage are narrower
	/// forms of it for link targets, the two close actions and property setters.
	/// </summary>
	public const string OperationPendingMessage = "Another operation is pending.";
	public const string LinkTargetPendingMessage = "Cannot retrieve link target, because another operation is pending.";
	/// <summary>
	/// The Auto and Shrink texts differ only in the quoted action name.
	/// </summary>
	public const string AutoCloseBlockedMessage = "Cannot close the archive with 'Auto' action, because another operation is pending.";
	public const string ShrinkCloseBlockedMessage = "Cannot close the archive with 'Shrink' action, because another operation is pending.";
	public const string CollectionReadOnlyMessage = "Collection is read-only.";
	public const string NameNullMessage = "Name cannot be null.";
	public const string NameEmptyMessage = "Name cannot be empty.";
	public const string NameInvalidCharMessage = "Name contains invalid character.";
	/// <summary>
	/// Covers both a wrong password and corrupted encrypted data without telling them apart.
	/// </summary>
	public const string WrongPasswordMessage = "Specified password is incorrect or encrypted data is corrupted.";
	public const string PasswordEncodingMessage = "Specified password cannot be encoded using the current charset. Use only English letters, numbers and ASCII special characters like !@#$%. Alternatively, you can set Options.PasswordEncoding to handle encoding issue, but other programs would probably not be able to decrypt the file.";
	public const string InvalidArchiveMessage = "Invalid or corrupted ZIP archive.";
	public const string CorruptExtraFieldMessage = "Corrupted extra field in ZIP item header.";
	public const string CompressedDataCorruptMessage = "Compressed data is corrupted.";
	/// <summary>
	/// This text and the next differ only in which stored length, compressed or uncompressed, they
	/// name.
	/// </summary>
	public const string CompressedLengthInvalidMessage = "Compressed data doesn't end properly or stored compressed length is invalid.";
	public const string UncompressedLengthInvalidMessage = "Compressed data doesn't end properly or stored uncompressed length is invalid.";
	/// <summary>
	/// {0} takes the property name here and in the next three texts; formatting any of them with no
	/// argument makes string.Format throw a FormatException.
	/// </summary>
	public const string SetPropertyNotWritableMessage = "Cannot set the {0} property because the ZIP archive is not open for writing.";
	public const string SetPropertyDeletedMessage = "Cannot set the {0} property because the item is deleted.";
	public const string SetPropertyRootMessage = "Cannot set the {0} property of the root directory.";
	public const string SetPropertyPendingMessage = "Cannot set the {0} property because another operation is pending.";
	/// <summary>
	/// These six texts take the item name or path as {0}, which the text already wraps in quotes
	/// and parentheses; they split by target: stream, byte array or file.
	/// </summary>
	public const string ExtractDirToStreamMessage = "Cannot extract directory to a stream ('{0}'). Use the ZipArchive.Extract method instead.";
	public const string ExtractDirToBytesMessage = "Cannot extract directory to a byte array ('{0}'). Use the ZipArchive.Extract method instead.";
	public const string ExtractDirToFileMessage = "Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.";
	public const string ExtractNonFileToStreamMessage = "Cannot extract item other than file to a stream ('{0}').";
	public const string ExtractNonFileToBytesMessage = "Cannot extract item other than file to a byte array ('{0}').";
	public const string ExtractNonFileToFileMessage = "Cannot extract item other than file to a file ('{0}').";
	public const string DeleteDirectoryMessage = "Cannot delete file because it is a directory ('{0}').";
	public const string DeleteNonFileMessage = "Cannot delete file because it is not a file ('{0}').";
	public const string AddSelfArchiveMessage = "Cannot add the file that represents the ZIP archive itself.";
	public const string AddFilesReadOnlyMessage = "Cannot add files because the ZIP archive is not open for writing.";
	public const string CreateDirectoryReadOnlyMessage = "Cannot create directory because the ZIP archive is not open for writing.";
	public const string DeleteItemsReadOnlyMessage = "Cannot delete items because the ZIP archive is not open for writing.";
	public const string OpenStreamDirectoryMessage = "Cannot open stream from a directory item.";
	public const string OpenStreamNonFileMessage = "Cannot open stream from an item other than file.";
	public const string RenameRootMessage = "Cannot rename root directory.";
	public const string MoveRenameReadOnlyMessage = "Cannot move or rename items because the ZIP archive is not open for writing.";
	public const string SaveReadOnlyMessage = "Cannot save the ZIP archive because it is not open for writing.";
	/// <summary>
	/// {0} takes a path here and in the next two texts; the first two tell a path inside the
	/// archive from an external one.
	/// </summary>
	public const string ArchivePathNotFoundMessage = "Could not find a part of the archive path ('{0}').";
	public const string ExternalPathNotFoundMessage = "Could not find a part of the external path ('{0}').";
	public const string PathNotDirectoryMessage = "Specified path is not a directory '{0}'.";
	public const string OutputNotWritableMessage = "Output stream is not opened for writing.";
	public const string InputNotReadableMessage = "Input stream is not opened for reading.";
	public const string ItemAlreadyDeletedMessage = "Item is already deleted.";
	public const string FileTooLargeMessage = "File is too large.";
	/// <summary>
	/// {0} takes the rejected ActionOnExistingFiles value named in the text.
	/// </summary>
	public const string ExistingFilesNotAllowedMessage = "ActionOnExistingFiles '{0}' is not allowed when using non-file streams.";
	public const string MultidiskNotSupportedMessage = "Multidisk archives are not supported.";
	public const string PkwareEncryptionMessage = "This file uses PKWARE's proprietary encryption algorithm.";

	/// <summary>
	/// Private, so no instance can be made; the constants are read through the type name, as in
	/// ArchiveMessages.WrongPasswordMessage.
	/// </summary>
	private ArchiveMessages()
	{
	}
}
