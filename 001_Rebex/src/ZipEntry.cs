/*
 * Represents one central-directory record of a ZIP archive. A record either comes from the archive
 * stream through the public constructor, or is built in memory by the static factories and made
 * live by MakeVirtual. Path forms, name bytes and comment bytes are derived lazily from m_path and
 * m_comment and dropped when those change. On a live record, the path, comment and timestamp
 * setters also update the local header through DataWriter and report the change to the archive's
 * item list through OnHeaderChanged. WriteHeader serializes the record; wherever the Zip64 extra
 * field holds the real size or offset, the 32-bit slot gets 0xFFFFFFFF.
 */
using System;
using System.IO;
using System.Text;
using Rebex.IO.Compression;

/// <summary>
/// Central directory record of one item in a ZIP archive.
/// </summary>
internal class ZipEntry : IZipEntry, IComparable<ZipEntry>
{
	#region Private Members

	/// <summary>
	/// Item type that ItemType stores for Unix modes and version-needed values it does not map to
	/// file, directory or link.
	/// </summary>
	private const ArchiveItemType UnsupportedItemType = (ArchiveItemType)4;
	/// <summary>
	/// Algorithm value for which SetEncryption also sets the DataDescriptor flag.
	/// </summary>
	private const EncryptionAlgorithm DataDescriptorAlgorithm = (EncryptionAlgorithm)5;

	private ZipVersion m_versionMadeBy;
	private HostSystemCode m_hostSystem;
	private ZipVersion m_versionNeeded;
	private EntryFlags m_flags;
	private CompressionMethod m_compressionMethod;
	private uint m_dosTime;
	private uint m_crc32;
	private long m_compressedSize;
	private long m_uncompressedSize;
	private ushort m_nameLength;
	private ushort m_extraLength;
	private ushort m_commentLength;
	private uint m_diskStart;
	private ushort m_internalAttributes;
	private uint m_externalAttributes;
	private long m_localHeaderOffset;
	/// <summary>
	/// Extra fields parsed from or built for this record. Before WriteHeader runs, their
	/// TotalLength must equal m_extraLength.
	/// </summary>
	private ExtraFieldSet m_extras;
	public ZipItemTree.ZipNode Handler;
	private ZipArchive2 m_archive;
	/// <summary>
	/// Stream position of this record's signature. The reading constructor and WriteHeaderHere set
	/// it, and RewriteHeader seeks back to it.
	/// </summary>
	private long m_headerPosition;
	private bool m_isModified;
	private bool m_isDeleted;
	/// <summary>
	/// True for records read from the archive and after MakeVirtual, false after Delete. Exists
	/// returns it, and every setter uses it to decide whether to touch the stream.
	/// </summary>
	private bool m_isVirtual;
	private bool m_isRoot;
	/// <summary>
	/// Zero until ItemType resolves it. The private constructor sets it directly.
	/// </summary>
	private ArchiveItemType m_itemType;
	private string m_linkTarget;
	private DateTime m_lastWriteTime;
	private string m_path;
	/// <summary>
	/// m_nameBytes, m_safeName, m_nativePath and m_archiveDirectory are lazy caches that the Path
	/// setter clears.
	/// </summary>
	private byte[] m_nameBytes;
	private string m_safeName;
	private string m_nativePath;
	private string m_archiveDirectory;
	private string m_comment;
	private byte[] m_commentBytes;
	/// <summary>
	/// Offset passed to ReadLocalHeader when DataWriter is created on demand. SetDataOffset and
	/// ReleaseDataWriter set it.
	/// </summary>
	private long m_dataOffset;
	private ZipEntry2 m_dataWriter;
	private EncryptionAlgorithm m_encryptionAlgorithm;

	#endregion

	/// <summary>
	/// Created on first read, and it reads the local header at m_dataOffset, so that offset must be
	/// set before the first access on a record read from disk. MakeVirtual assigns a fresh writer
	/// through the setter instead.
	/// </summary>
	internal ZipEntry2 DataWriter
	{
		get
		{
			if (m_dataWriter == null)
			{
				m_dataWriter = new ZipEntry2(this);
				m_dataWriter.ReadLocalHeader(m_dataOffset);
			}
			return m_dataWriter;
		}
		set
		{
			m_dataWriter = value;
		}
	}

	public void SetDataOffset(long offset)
	{
		m_dataOffset = offset;
	}

	/// <summary>
	/// Stores the new local header offset and detaches any current writer, so the next DataWriter
	/// access builds a new one that reads the header there.
	/// </summary>
	internal void ReleaseDataWriter(long offset)
	{
		m_dataOffset = offset;
		if (m_dataWriter == null)
			return;
		m_dataWriter.DetachEntry();
		m_dataWriter = null;
	}

	public ExtraFieldSet Extras
	{
		get { return m_extras; }
	}

	/// <summary>
	/// Associated archive.
	/// </summary>
	public ZipArchive2 Archive
	{
		get { return m_archive; }
	}

	/// <summary>
	/// The Utf8 general-purpose flag selects UTF-8; otherwise the OEM encoding from ArchiveOptions
	/// is used. Names and comments share this encoding.
	/// </summary>
	public Encoding NameEncoding
	{
		get
		{
			if ((m_flags & EntryFlags.Utf8) == 0)
				return ArchiveOptions.OemEncoding;
			return Encoding.UTF8;
		}
	}

	/// <summary>
	/// The length in bytes of this item's central directory record (file header + file name + extra field + comment).
	/// </summary>
	public uint CentralHeaderSize
	{
		get
		{
			// Fixed 46-byte header plus the three variable parts. For example, a 10-byte name, 36
			// bytes of extras and no comment give 92.
			return 46u + m_nameLength + m_extraLength + m_commentLength;
		}
	}

	/// <summary>
	/// The length of this item in the archive before decompression.
	/// </summary>
	public long CompressedSize
	{
		get { return m_compressedSize; }
	}

	/// <summary>
	/// The length of this item when decompressed.
	/// </summary>
	public long UncompressedSize
	{
		get { return m_uncompressedSize; }
	}

	public long LocalHeaderOffset
	{
		get { return m_localHeaderOffset; }
	}

	private bool HasZip64
	{
		get
		{
			if (m_extras != null)
				return m_extras.Zip64 != null;
			return false;
		}
	}

	private uint HeaderCompressedSize
	{
		get
		{
			// When Zip64 carries the size, the 32-bit slot holds 0xFFFFFFFF. Otherwise the long is
			// truncated to 32 bits.
			if (HasZip64 && m_extras.Zip64.CompressedSize.HasValue)
				return uint.MaxValue;
			return (uint)m_compressedSize;
		}
	}

	private uint HeaderUncompressedSize
	{
		get
		{
			if (HasZip64 && m_extras.Zip64.UncompressedSize.HasValue)
				return uint.MaxValue;
			return (uint)m_uncompressedSize;
		}
	}

	private uint HeaderLocalOffset
	{
		get
		{
			if (HasZip64 && m_extras.Zip64.RelativeHeaderOffset.HasValue)
				return uint.MaxValue;
			return (uint)m_localHeaderOffset;
		}
	}

	/// <summary>
	/// Indicates whether the item is encrypted.
	/// </summary>
	public bool IsEncrypted
	{
		get
		{
			// An AES extra field counts as encryption even when the Encrypted flag is clear.
			if ((m_flags & EntryFlags.Encrypted) != 0)
				return true;
			if (m_extras != null)
				return m_extras.Aes != null;
			return false;
		}
	}

	public EncryptionAlgorithm EncryptionMethod
	{
		get { return m_encryptionAlgorithm; }
	}

	public ushort EncryptionVerifier
	{
		get
		{
			// Returns the Version of the AES extra field.
			if (!IsEncrypted)
				throw new ZipException("Cannot perform operation. File is not encrypted.", ArchiveProblemType.InternalError);
			return m_extras.Aes.Version;
		}
	}

	public bool HasDataDescriptor
	{
		get
		{
			// True only when every bit of EntryFlags.StrongEncryption is set in the header flags.
			return (m_flags & EntryFlags.StrongEncryption) == EntryFlags.StrongEncryption;
		}
	}

	public EntryFlags Flags
	{
		get { return m_flags; }
	}

	/// <summary>
	/// Gets the compression method stored in the header.
	/// </summary>
	public CompressionMethod StoredMethod
	{
		get { return m_compressionMethod; }
	}

	/// <summary>
	/// Gets the method that is used to compress the item.
	/// </summary>
	public CompressionMethod EffectiveMethod
	{
		get
		{
			// With an AES field present, its Method is returned instead of the header method;
			// SetEncryption writes the two separately.
			if (IsEncrypted && m_extras.Aes != null)
				return m_extras.Aes.Method;
			return m_compressionMethod;
		}
	}

	public uint DosTime
	{
		get { return m_dosTime; }
	}

	public uint ExternalAttributes
	{
		get { return m_externalAttributes; }
	}

	public uint Crc32
	{
		get { return m_crc32; }
	}

	public ushort NameLength
	{
		get { return m_nameLength; }
	}

	public ZipVersion VersionNeeded
	{
		get { return m_versionNeeded; }
	}

	private void RaiseVersionNeeded(ZipVersion version)
	{
		// Only ever raises the value, so a Zip64 requirement set earlier is kept when a lower
		// version is requested later.
		if (version > m_versionNeeded)
			m_versionNeeded = version;
	}

	public bool Exists
	{
		// Returns m_isVirtual: true for records read from the archive or made live, false for
		// freshly built or deleted ones.
		get { return m_isVirtual; }
	}

	public bool IsRoot
	{
		get { return m_isRoot; }
	}

	public bool IsModified
	{
		get { return m_isModified; }
	}

	public long HeaderPosition
	{
		get { return m_headerPosition; }
	}

	public bool IsDeleted
	{
		get { return m_isDeleted; }
	}

	public void Delete()
	{
		// A second call throws.
		if (m_isDeleted)
			throw new ZipException("Cannot perform operation. Item is already deleted.", ArchiveProblemType.InternalError);
		// A deleted entry no longer exists, so its header is not written again.
		m_isDeleted = true;
		m_isVirtual = false;
	}

	public string LinkTarget
	{
		get { return m_linkTarget; }
	}

	public void UpdateLinkTarget(ZipItem item)
	{
		// Throws if the item does not refer to this record, and returns early for non-links.
		if (item.FileHeader != this)
			throw new ZipException("Cannot perform operation. Item is not valid.", ArchiveProblemType.InternalError);

		if (!item.IsLink)
			return;

		// A target in the Unix extra field is preferred. Otherwise the target is read from the
		// item's data, but only up to 32768 bytes; a larger body leaves m_linkTarget unchanged.
		if (m_extras.UnixSymlink != null && m_extras.UnixSymlink.LinkTarget != null)
		{
			m_linkTarget = m_extras.UnixSymlink.LinkTarget;
			return;
		}

		if (UncompressedSize > 32768)
			return;

		m_linkTarget = m_archive.Context.ReadLinkTarget(item);
	}

	/// <summary>
	/// Gets the type of this item.
	/// </summary>
	public ArchiveItemType ItemType
	{
		get
		{
			// Resolved once and cached. The private constructor presets it, so only records read
			// from disk run the checks below.
			if (m_itemType != 0)
				return m_itemType;

			// Unix mode bits decide first: regular file, directory, symlink, or the unsupported
			// type for any other mode.
			int? mode = UnixPermissions;
			if (mode.HasValue)
			{
				if (FileModeChecks.IsRegularFile(mode))
					return m_itemType = ArchiveItemType.File;
				if (FileModeChecks.IsDirectory(mode))
					return m_itemType = ArchiveItemType.Directory;
				if (FileModeChecks.IsSymbolicLink(mode))
					return m_itemType = ArchiveItemType.Link;
				return m_itemType = UnsupportedItemType;
			}

			// Volume label, patch data set and proprietary encryption version values, and any
			// version above 63, give the unsupported type.
			switch (m_versionNeeded)
			{
				case ZipVersion.VolumeLabel:
				case ZipVersion.PatchDataSet:
				case ZipVersion.ProprietaryEncryption:
					return m_itemType = UnsupportedItemType;
			}

			if (m_versionNeeded > (ZipVersion)63)
				return m_itemType = UnsupportedItemType;

			// Any nonzero size, CRC or method marks a file. For example, an empty stored record
			// named "docs/" falls through to the directory check below.
			if (m_compressedSize != 0 || m_uncompressedSize != 0 || m_crc32 != 0 || m_compressionMethod != 0)
				return m_itemType = ArchiveItemType.File;

			if (m_path.EndsWith("/", StringComparison.Ordinal))
				return m_itemType = ArchiveItemType.Directory;

			// A trailing backslash marks a directory only when PreferForwardSlash is set;
			// otherwise such a path is a file.
			if (!m_archive.Context.Options.PreferForwardSlash)
				return m_itemType = ArchiveItemType.File;

			if (m_path.EndsWith("\\", StringComparison.Ordinal))
				return m_itemType = ArchiveItemType.Directory;

			return m_itemType = ArchiveItemType.File;
		}
	}

	/// <summary>
	/// Gets the file attributes supported by the <b><see cref="FileAttributes"/></b> type.
	/// </summary>
	public FileAttributes Attributes
	{
		get
		{
			// External attributes are cast to FileAttributes only for MS-DOS host records; other
			// hosts report None.
			if (m_hostSystem == HostSystemCode.MsDos)
				return (FileAttributes)m_externalAttributes;
			return FileAttributes.None;
		}
	}

	public int? UnixPermissions
	{
		get
		{
			// A nonzero mode from the Unix extra field wins. Otherwise, for Unix hosts, the mode
			// is the high 16 bits of the external attributes, so 0x81A40000 yields 0x81A4.
			if (m_extras.UnixSymlink != null)
			{
				if (m_extras.UnixSymlink.Mode != 0)
					return m_extras.UnixSymlink.Mode;
			}

			if (m_hostSystem == HostSystemCode.Unix && m_externalAttributes != 0)
				return (int)(m_externalAttributes >> 16) & 0xFFFF;

			return null;
		}
	}

	public long? ExtendedCreationTicks
	{
		get
		{
			if (m_extras.UnixSymlink != null)
				return m_extras.UnixSymlink.FileSize;
			return null;
		}
	}

	public virtual long? ExtendedAccessTicks
	{
		get
		{
			if (m_extras.UnixSymlink != null)
				return m_extras.UnixSymlink.Uid;
			return null;
		}
	}

	public virtual long? ExtendedWriteTicks
	{
		get
		{
			if (m_extras.UnixSymlink != null)
				return m_extras.UnixSymlink.Gid;
			return null;
		}
	}

	public DateTime LastWriteTime
	{
		get
		{
			// The NTFS modification time takes precedence over the DOS timestamp. The minimum DOS
			// date reads as DateTime.MinValue.
			if (m_extras.Ntfs != null)
			{
				if (m_extras.Ntfs.LastModifiedTime.HasValue)
					return m_extras.Ntfs.LastModifiedTime.Value;
			}

			if (m_lastWriteTime == global::DosTime.MinDosDate)
				return DateTime.MinValue;
			return m_lastWriteTime;
		}
		set
		{
			// The value is always stored in an NTFS field, which is added if missing. On a live
			// record the DOS timestamp is also recomputed, the local header is patched, and
			// OnExtrasChanged accounts for any growth of the extra fields.
			if (m_lastWriteTime == value)
				return;

			m_lastWriteTime = value;

			if (m_extras.Ntfs == null)
				m_extras.AddNtfsField();
			m_extras.Ntfs.LastModifiedTime = value;

			// Entries that do not exist yet only update their in-memory state; the header is
			// rebuilt when they are written.
			if (!Exists)
				return;

			m_dosTime = global::DosTime.ToDosTimestamp(value);
			DataWriter.SetLastWriteTime(value, DosTime);
			OnExtrasChanged();
		}
	}

	public DateTime? LastAccessTime
	{
		get
		{
			if (m_extras.Ntfs != null)
				return m_extras.Ntfs.LastAccessTime;
			return null;
		}
		set
		{
			// The NTFS field is added before the equality check, so even an unchanged value leaves
			// a field behind. Live records then patch the local header and re-measure the extras.
			if (m_extras.Ntfs == null)
				m_extras.AddNtfsField();

			if (m_extras.Ntfs.LastAccessTime == value)
				return;

			m_extras.Ntfs.LastAccessTime = value;

			if (!Exists)
				return;

			DataWriter.SetExtendedLastWriteTime(value);
			OnExtrasChanged();
		}
	}

	public DateTime? CreationTime
	{
		get
		{
			if (m_extras.Ntfs != null)
				return m_extras.Ntfs.CreationTime;
			return null;
		}
		set
		{
			// Same flow as LastAccessTime: add the NTFS field, skip unchanged values, and patch
			// live records only.
			if (m_extras.Ntfs == null)
				m_extras.AddNtfsField();

			if (m_extras.Ntfs.CreationTime == value)
				return;

			m_extras.Ntfs.CreationTime = value;

			if (!Exists)
				return;

			DataWriter.SetExtendedCreationTime(value);
			OnExtrasChanged();
		}
	}

	/// <summary>
	/// Gets or sets the item path within ZIP archive (directory separator is '/').
	/// </summary>
	public string Path
	{
		get { return m_path; }
		set
		{
			// Directories get a trailing '/' here, so callers pass the path without it. The
			// encoded byte count must fit the 16-bit name length.
			if (ItemType == ArchiveItemType.Directory)
				value = value + "/";

			int length = NameEncoding.GetByteCount(value);
			if (length > 65535)
				throw new ZipException("Absolute path within the ZIP archive is too long.", ArchiveProblemType.InvalidPath);

			m_path = value;
			m_nameBytes = null;
			m_safeName = null;
			m_nativePath = null;
			m_archiveDirectory = null;

			// On a record that is not live, only the in-memory path changes; the cached forms
			// above are already cleared.
			if (!Exists)
				return;

			DataWriter.SetFileNameBytes(NameBytes, (ushort)length);

			// oldSize must be captured before m_nameLength changes, because CentralHeaderSize
			// reads it.
			uint oldSize = 0;
			bool sizeChanged = m_nameLength != length;
			if (sizeChanged)
			{
				oldSize = CentralHeaderSize;
				m_nameLength = (ushort)length;
			}
			OnHeaderChanged(sizeChanged, oldSize);
		}
	}

	public byte[] NameBytes
	{
		get
		{
			if (m_nameBytes == null)
				m_nameBytes = NameEncoding.GetBytes(m_path);
			return m_nameBytes;
		}
	}

	public string SafeName
	{
		get
		{
			if (m_safeName == null)
			{
				// Separators are normalized through PathNormalizer. An empty result becomes "_"
				// when NormalizeSeparators is on; CreateRootItem presets an empty value so the
				// root bypasses this.
				m_safeName = PathNormalizer.NormalizeSeparators(Archive.Context.Options, m_path, false);
				if (m_safeName.Length == 0 && m_archive.Context.Options.NormalizeSeparators)
					m_safeName = "_";
			}
			return m_safeName;
		}
	}

	public string NativePath
	{
		get
		{
			if (m_nativePath == null)
			{
				// Swaps '/' for the platform separator and prepends one separator when missing.
				// Where the separator is '\\', "a/b.txt" becomes "\\a\\b.txt". An empty SafeName
				// stays empty.
				if (ArgumentValidator.DirectorySeparator == '/')
					m_nativePath = SafeName;
				else
					m_nativePath = SafeName.Replace('/', ArgumentValidator.DirectorySeparator);

				if (m_nativePath.Length > 0 && m_nativePath[0] != ArgumentValidator.DirectorySeparator)
					m_nativePath = ArgumentValidator.DirectorySeparator.ToString() + m_nativePath;
			}
			return m_nativePath;
		}
	}

	public string SafeFileName
	{
		get { return SafeName; }
	}

	public string ArchiveDirectory
	{
		get
		{
			if (m_archiveDirectory == null)
				m_archiveDirectory = PathNormalizer.GetFileName(SafeName);
			return m_archiveDirectory;
		}
	}

	public string Comment
	{
		get { return m_comment; }
		set
		{
			// Null is stored as empty. Unchanged text returns before any header work, and the
			// length is counted in the name encoding that CommentBytes also uses.
			if (value == null)
				value = string.Empty;

			if (m_comment == value)
				return;

			int length = NameEncoding.GetByteCount(value);
			if (length > 65535)
				throw new ArgumentException("Comment is too long.", "value");

			m_comment = value;
			m_commentBytes = null;

			if (!Exists)
				return;

			// The old central size is taken before m_commentLength is updated, as in the Path
			// setter.
			uint oldSize = 0;
			bool sizeChanged = m_commentLength != length;
			if (sizeChanged)
			{
				oldSize = CentralHeaderSize;
				m_commentLength = (ushort)length;
			}
			OnHeaderChanged(sizeChanged, oldSize);
		}
	}

	public byte[] CommentBytes
	{
		get
		{
			if (m_commentBytes == null)
				m_commentBytes = NameEncoding.GetBytes(m_comment);
			return m_commentBytes;
		}
	}

	private void OnHeaderChanged(bool sizeChanged, uint oldSize)
	{
		// For a new archive, a size change makes the item list update the record and commit a
		// resize; an unchanged size lets this record be rewritten in place. In both cases the
		// local header is rewritten afterwards. For an existing archive the change is only queued,
		// and the record is marked modified.
		if (m_archive.Context.IsNewArchive)
		{
			if (sizeChanged)
			{
				m_archive.Items.UpdateHeader(this, sizeChanged, oldSize);
				m_archive.Items.CommitArchive(ZipUpdateKind.Resized);
			}
			else
			{
				RewriteHeader();
			}
			DataWriter.SeekAndWriteHeader();
			return;
		}

		m_archive.Items.UpdateHeader(this, sizeChanged, oldSize);
		m_isModified = true;
	}

	private void OnExtrasChanged()
	{
		uint oldSize = 0;
		// Compares the stored extra length with the current total and captures the old central
		// size before replacing it.
		bool sizeChanged = m_extraLength != m_extras.TotalLength;
		if (sizeChanged)
		{
			oldSize = CentralHeaderSize;
			m_extraLength = m_extras.TotalLength;
		}
		OnHeaderChanged(sizeChanged, oldSize);
	}

	public static ZipEntry CreateDirectoryItem(ZipArchive2 archive, string path, ItemTimestamps times)
	{
		return new ZipEntry(archive, path, true, times);
	}

	internal static ZipEntry CreateRootItem(ZipArchive2 archive)
	{
		// The constructor stores the root path as "/". SafeName is preset to empty and the native
		// path and directory to the separator. MakeVirtual rejects roots, so the root never
		// becomes live.
		ZipEntry root = CreateDirectoryItem(archive, string.Empty, new ItemTimestamps());
		root.m_safeName = string.Empty;
		root.m_archiveDirectory = root.m_nativePath = ArgumentValidator.DirectorySeparator.ToString();
		root.m_isRoot = true;
		return root;
	}

	public static ZipEntry CreateVirtualDirectory(ZipArchive2 archive, string path, ItemTimestamps times)
	{
		// The path is normalized before the constructor appends '/'. The directory is then made
		// live at once, which writes its local header.
		path = PathNormalizer.NormalizeSeparators(archive.Context.Options, path, false);
		ZipEntry entry = new ZipEntry(archive, path, true, times);
		entry.MakeVirtualDirectory();
		return entry;
	}

	public static ZipEntry CreateVirtualFile(ZipArchive2 archive, string path, Zip64Mode zip64Mode, CompressionMethod method, ItemTimestamps times, EntryFlags flags, ZipVersion version, FileAttributes attributes)
	{
		path = PathNormalizer.NormalizeSeparators(archive.Context.Options, path, false);
		ZipEntry entry = new ZipEntry(archive, path, false, times);
		entry.MakeVirtual(zip64Mode, method, flags, version, attributes);
		return entry;
	}

	private ZipEntry(ZipArchive2 archive, string path, bool isDirectory, ItemTimestamps times)
	{
		// Builds an in-memory record that is not live; m_isVirtual stays false until MakeVirtual
		// runs.
		m_archive = archive;

		if (isDirectory)
		{
			m_itemType = ArchiveItemType.Directory;
			m_path = path + "/";
		}
		else
		{
			m_itemType = ArchiveItemType.File;
			m_path = path;
		}

		int length = NameEncoding.GetByteCount(m_path);
		if (length > 65535)
			throw ArgumentFormatter.CreateException("Path is too long ({0}).", new object[] { length });

		m_lastWriteTime = times.LastWriteTime;
		m_extras = new ExtraFieldSet(this);
		m_comment = string.Empty;

		// An NTFS extra field is added only when an access or creation time is given; the write
		// time alone stays in m_lastWriteTime.
		if (!times.LastAccessTime.HasValue && !times.CreationTime.HasValue)
			return;

		m_extras.AddNtfsField();
		m_extras.Ntfs.LastAccessTime = times.LastAccessTime;
		m_extras.Ntfs.CreationTime = times.CreationTime;
	}

	public ZipEntry(ZipArchive2 archive, long endPosition)
	{
		// The stream must sit just after the 4-byte signature, hence Position - 4. Fields follow
		// the ZIP central header order, and endPosition bounds the name, extra and comment reads
		// so that a corrupt length throws instead of reading past the directory.
		LittleEndianStream stream = archive.ArchiveStream;

		m_archive = archive;
		m_isVirtual = true;
		m_headerPosition = stream.Position - 4;
		m_versionMadeBy = (ZipVersion)stream.ReadByte();
		m_hostSystem = (HostSystemCode)stream.ReadByte();
		m_versionNeeded = (ZipVersion)stream.ReadUInt16();
		m_flags = (EntryFlags)stream.ReadUInt16();
		m_compressionMethod = (CompressionMethod)stream.ReadUInt16();
		m_dosTime = stream.ReadUInt32();
		global::DosTime.TryFromDosTimestamp(m_dosTime, out m_lastWriteTime);
		m_crc32 = stream.ReadUInt32();
		m_compressedSize = stream.ReadUInt32();
		m_uncompressedSize = stream.ReadUInt32();
		m_nameLength = stream.ReadUInt16();
		m_extraLength = stream.ReadUInt16();
		m_commentLength = stream.ReadUInt16();
		// The disk number is read as 16 bits; nonzero values are rejected at the end.
		m_diskStart = stream.ReadUInt16();
		m_internalAttributes = stream.ReadUInt16();
		m_externalAttributes = stream.ReadUInt32();
		m_localHeaderOffset = stream.ReadUInt32();

		if (stream.Position + m_nameLength > endPosition)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("File name length refers beyond the valid position.", ArchiveProblemType.CorruptedArchive));

		m_path = stream.ReadString(m_nameLength, NameEncoding);

		if (stream.Position + m_extraLength > endPosition)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Extra field length refers beyond the valid position.", ArchiveProblemType.CorruptedArchive));

		m_extras = new ExtraFieldSet(this, stream, m_extraLength);

		// Zip64 values replace the 32-bit header values only where the extra field actually
		// supplies them.
		if (m_extras.Zip64 != null)
		{
			if (m_extras.Zip64.CompressedSize.HasValue)
				m_compressedSize = m_extras.Zip64.CompressedSize.Value;
			if (m_extras.Zip64.UncompressedSize.HasValue)
				m_uncompressedSize = m_extras.Zip64.UncompressedSize.Value;
			if (m_extras.Zip64.RelativeHeaderOffset.HasValue)
				m_localHeaderOffset = m_extras.Zip64.RelativeHeaderOffset.Value;
			if (m_extras.Zip64.DiskStartNumber.HasValue)
				m_diskStart = m_extras.Zip64.DiskStartNumber.Value;
		}

		// NTFS modification time overrides the DOS timestamp parsed above.
		if (m_extras.Ntfs != null)
		{
			if (m_extras.Ntfs.LastModifiedTime.HasValue)
				m_lastWriteTime = m_extras.Ntfs.LastModifiedTime.Value;
		}

		// Precedence is the AES field, then the strong-encryption field, then the traditional
		// flag, which maps to Zip20.
		if (m_extras.Aes != null)
			m_encryptionAlgorithm = m_extras.Aes.Algorithm;
		else if (m_extras.StrongEncryption != null)
			m_encryptionAlgorithm = m_extras.StrongEncryption.Algorithm;
		else if ((m_flags & EntryFlags.Encrypted) == EntryFlags.Encrypted)
			m_encryptionAlgorithm = EncryptionAlgorithm.Zip20;

		// Stored, unencrypted data must have equal compressed and uncompressed sizes; encrypted
		// stored data is exempt.
		if (m_compressionMethod == 0 && !IsEncrypted && m_compressedSize != m_uncompressedSize)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Compressed length and uncompressed length differ although data is stored uncompressed.", ArchiveProblemType.CorruptedArchive));

		if (stream.Position + m_commentLength > endPosition)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Comment length refers beyond the valid position.", ArchiveProblemType.CorruptedArchive));

		m_comment = stream.ReadStringWithBytes(out m_commentBytes, m_commentLength, NameEncoding);

		if (m_diskStart > 0)
			throw new ZipException("Multidisk archives are not supported.", ArchiveProblemType.UnsupportedFeature);
	}

	public bool CanExtract(bool allowLinks)
	{
		// Directories always qualify, links only with allowLinks, and other non-file types never.
		// Files and allowed links then need a method that IsDeflate accepts.
		ArchiveItemType type = ItemType;
		if (type != ArchiveItemType.File)
		{
			if (type == ArchiveItemType.Directory)
				return true;
			if (type != ArchiveItemType.Link)
				return false;
			if (!allowLinks)
				return false;
		}

		if (!ZipArchive.IsDeflate(EffectiveMethod))
			return false;
		if (!IsEncrypted)
			return true;
		// Encrypted items need an extended algorithm. A strong-encryption field without AES is
		// accepted only when its flags pass IsTraditionalEncryption.
		if (!ZipArchive.IsExtendedEncryption(EncryptionMethod))
			return false;
		if (m_extras == null || m_extras.Aes != null)
			return true;
		if (m_extras.StrongEncryption != null)
			return ZipArchive.IsTraditionalEncryption(m_extras.StrongEncryption.Flags);
		return true;
	}

	public void MakeVirtualDirectory()
	{
		// Only directories qualify; they are made live with no compression and Directory
		// attributes.
		if (ItemType != ArchiveItemType.Directory)
			throw new ZipException("Cannot perform operation. Item is not a directory.", ArchiveProblemType.InternalError);
		MakeVirtual(Zip64Mode.Auto, CompressionMethod.NoCompression, 0, ZipVersion.Folder, FileAttributes.Directory);
	}

	public void MakeVirtual(Zip64Mode zip64Mode, CompressionMethod method, EntryFlags flags, ZipVersion version, FileAttributes attributes)
	{
		// Makes a constructed record live at the current central directory offset, where its local
		// header goes. The record must not be deleted, the root, or already live.
		if (IsDeleted)
			throw new ZipException("Cannot perform operation. Item is deleted.", ArchiveProblemType.InternalError);
		if (IsRoot)
			throw new ZipException("Cannot perform operation. Item is root.", ArchiveProblemType.InternalError);
		if (Exists)
			throw new ZipException("Cannot perform operation. Item is not virtual.", ArchiveProblemType.InternalError);

		// Guarantees that an NTFS field carries the modification time.
		if (m_extras.Ntfs == null)
			m_extras.AddNtfsField();
		if (!m_extras.Ntfs.LastModifiedTime.HasValue)
			m_extras.Ntfs.LastModifiedTime = m_lastWriteTime;

		bool reserveZip64 = false;
		long offset = m_archive.Info.CentralDirectoryOffset;
		bool useZip64;
		// Never fails once the offset reaches 0xFFFFFFFF; Auto and Deferred use Zip64 only from
		// there, and Deferred otherwise has InitializeHeader reserve room. For example, an offset
		// of 5,000,000,000 under Auto adds Zip64 with the offset stored in it.
		switch (zip64Mode)
		{
			case Zip64Mode.Never:
				if (offset >= 4294967295L)
					throw new ZipException("Unable to add file without the Zip64 extension (archive is too large).", ArchiveProblemType.OperationFailure);
				useZip64 = false;
				break;
			case Zip64Mode.Always:
				useZip64 = true;
				break;
			case Zip64Mode.Auto:
				useZip64 = offset >= 4294967295L;
				break;
			case Zip64Mode.Deferred:
				useZip64 = offset >= 4294967295L;
				reserveZip64 = !useZip64;
				break;
			default:
				throw new ZipException("Invalid Zip64Mode.", ArchiveProblemType.InternalError);
		}

		if (useZip64)
		{
			m_extras.AddZip64Field();
			// Sizes start at zero in the Zip64 field.
			m_extras.Zip64.CompressedSize = 0L;
			m_extras.Zip64.UncompressedSize = 0L;
			RaiseVersionNeeded(ZipVersion.Zip64);
			if (offset >= 4294967295L)
				m_extras.Zip64.RelativeHeaderOffset = offset;
		}

		// The host is set to MS-DOS, so Attributes reads the external attributes as
		// FileAttributes.
		m_versionMadeBy = ZipVersion.Zip64;
		m_hostSystem = HostSystemCode.MsDos;
		RaiseVersionNeeded(version);
		// The UTF-8 flag is always added, so the byte counts below, and all later encoding, use
		// UTF-8.
		m_flags = flags | EntryFlags.Utf8;
		m_compressionMethod = method;
		m_dosTime = global::DosTime.ToDosTimestamp(m_lastWriteTime);

		int length = NameEncoding.GetByteCount(m_path);
		if (length > 65535)
			throw ArgumentFormatter.CreateException("Path is too long ({0}).", new object[] { length });

		m_nameLength = (ushort)length;
		m_extraLength = m_extras.TotalLength;
		m_commentLength = (ushort)NameEncoding.GetByteCount(m_comment);
		m_externalAttributes = (uint)attributes;
		m_localHeaderOffset = m_archive.Info.CentralDirectoryOffset;
		// The writer is created only after every header field is set. It then lays out the local
		// header, with Zip64 room reserved in Deferred mode.
		DataWriter = new ZipEntry2(this);
		DataWriter.InitializeHeader(reserveZip64);
		m_isVirtual = true;
		m_isModified = true;

		// Files return here without writing. Directories have no data, so their local header is
		// written now, and they are registered with the item list when a tree node is attached.
		if (ItemType != ArchiveItemType.Directory)
			return;

		DataWriter.SeekAndWriteHeader();
		if (Handler != null)
			m_archive.Items.AddEntry(this);
	}

	public void UpdateSizes(Zip64Mode zip64Mode, uint crc32, long compressedSize, long uncompressedSize)
	{
		// An existing Zip64 field always receives the sizes. Otherwise one is added only when
		// either size reaches 0xFFFFFFFF, which throws under Zip64Mode.Never.
		m_crc32 = crc32;
		m_compressedSize = compressedSize;
		m_uncompressedSize = uncompressedSize;

		if (m_extras.Zip64 != null)
		{
			m_extras.Zip64.CompressedSize = compressedSize;
			m_extras.Zip64.UncompressedSize = uncompressedSize;
		}
		else if (compressedSize >= 4294967295L || uncompressedSize >= 4294967295L)
		{
			if (zip64Mode == Zip64Mode.Never)
				throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);

			m_extras.AddZip64Field();
			m_extras.Zip64.CompressedSize = compressedSize;
			m_extras.Zip64.UncompressedSize = uncompressedSize;
			m_extraLength = m_extras.TotalLength;
			RaiseVersionNeeded(ZipVersion.Zip64);
		}

		// Pushes the Zip64 values into the local header.
		DataWriter.ApplyZip64Fields();
	}

	public void SetEncryption(EncryptionAlgorithm algorithm, int keyStrength, CompressionMethod method, CompressionMethod storedMethod)
	{
		// The header keeps storedMethod while the AES field holds the real method. m_extraLength
		// is resynced so that WriteHeader's length check passes.
		if (algorithm == DataDescriptorAlgorithm)
			m_flags |= EntryFlags.DataDescriptor;
		m_flags |= EntryFlags.Encrypted;

		m_compressionMethod = storedMethod;
		m_encryptionAlgorithm = algorithm;
		m_extras.AddAesField(algorithm, keyStrength, method);
		m_extraLength = m_extras.TotalLength;
		DataWriter.ApplyExtraFields(m_extras);
	}

	public void RewriteHeader()
	{
		// Writes over the old bytes in place; OnHeaderChanged uses this only when the record size
		// is unchanged.
		m_archive.ArchiveStream.Seek(m_headerPosition, SeekOrigin.Begin);
		WriteHeader();
	}

	public void WriteHeaderHere()
	{
		// Records the current position first, so a later RewriteHeader returns here.
		m_headerPosition = m_archive.ArchiveStream.Position;
		WriteHeader();
	}

	private void WriteHeader()
	{
		// Requires a live record whose cached lengths match the encoded name, extras and comment.
		// A mismatch throws instead of writing lengths that disagree with the bytes.
		if (!Exists)
			throw new ZipException("Cannot perform operation. Item is virtual.", ArchiveProblemType.InternalError);
		if (m_nameLength != NameBytes.Length)
			throw new ZipException("Cannot perform operation. Unexpected path length.", ArchiveProblemType.InternalError);
		if (m_extraLength != m_extras.TotalLength)
			throw new ZipException("Cannot perform operation. Unexpected extra field length.", ArchiveProblemType.InternalError);
		if (m_commentLength != CommentBytes.Length)
			throw new ZipException("Cannot perform operation. Unexpected comment length.", ArchiveProblemType.InternalError);

		LittleEndianStream w = m_archive.ArchiveStream;
		// Central file header signature of the ZIP format.
		w.WriteUInt32(0x02014B50);
		w.WriteByte((byte)m_versionMadeBy);
		w.WriteByte((byte)m_hostSystem);
		w.WriteUInt16((ushort)m_versionNeeded);
		w.WriteUInt16((ushort)m_flags);
		w.WriteUInt16((ushort)m_compressionMethod);
		w.WriteUInt32(m_dosTime);
		w.WriteUInt32(m_crc32);
		// Sizes and the offset go through the Header properties, which put 0xFFFFFFFF where Zip64
		// holds the value.
		w.WriteUInt32(HeaderCompressedSize);
		w.WriteUInt32(HeaderUncompressedSize);
		w.WriteUInt16(m_nameLength);
		w.WriteUInt16(m_extraLength);
		w.WriteUInt16(m_commentLength);
		w.WriteUInt16((ushort)m_diskStart);
		w.WriteUInt16(m_internalAttributes);
		w.WriteUInt32(m_externalAttributes);
		w.WriteUInt32(HeaderLocalOffset);
		w.Write(NameBytes, 0, m_nameLength);
		if (m_extraLength > 0)
			m_extras.WriteTo(w);
		if (m_commentLength > 0)
			w.Write(CommentBytes, 0, m_commentLength);

		// A written record counts as unmodified until its next change.
		m_isModified = false;
	}

	public bool UpdateHeaderOffset(long offset)
	{
		// Moves the local header to an offset relative to the archive start. It returns true when
		// the Zip64 offset entry is added or removed, which changes the extra length. For example,
		// moving from 5,000,000,000 to 1,000 clears the entry and returns true; moving between two
		// small offsets returns false.
		DataWriter.StartOffset = m_archive.Info.ArchiveStart + offset;
		m_localHeaderOffset = offset;

		if (offset < 4294967295L)
		{
			if (m_extras.Zip64 == null)
				return false;

			bool hadOffset = m_extras.Zip64.RelativeHeaderOffset.HasValue;
			m_extras.Zip64.RelativeHeaderOffset = null;
			m_extraLength = m_extras.TotalLength;
			return hadOffset;
		}

		if (m_extras.Zip64 == null)
		{
			m_extras.AddZip64Field();
			RaiseVersionNeeded(ZipVersion.Zip64);
		}

		bool added = !m_extras.Zip64.RelativeHeaderOffset.HasValue;
		m_extras.Zip64.RelativeHeaderOffset = offset;
		m_extraLength = m_extras.TotalLength;
		return added;
	}

	public bool HasPendingChanges()
	{
		// Pending local-header changes are applied first. If the writer no longer uses a data
		// descriptor, the flag is cleared here too so both headers agree.
		bool applied = DataWriter.ApplyPendingChanges();

		if ((DataWriter.Flags & EntryFlags.DataDescriptor) == 0 && (m_flags & EntryFlags.DataDescriptor) != 0)
		{
			m_flags ^= EntryFlags.DataDescriptor;
			m_isModified = true;
		}

		return m_isModified | applied;
	}

	public void SeekToData()
	{
		// Positions the stream at the writer's header end offset.
		m_archive.ArchiveStream.Seek(DataWriter.HeaderEndOffset, SeekOrigin.Begin);
	}

	public int CompareTo(ZipEntry other)
	{
		// Orders records by local header offset, which follows their data layout in the archive.
		return LocalHeaderOffset.CompareTo(other.LocalHeaderOffset);
	}

	public override string ToString()
	{
		return m_path;
	}

	public string ToDebugString()
	{
		// Placeholder numbers do not follow argument order: {0} is the host system and {7} to {9}
		// are the flags and attributes.
		return StringFormatter.Format(
			"ver:{0}, vneed:{1}, flags:{7:X4}, iatt:{8:X4}, eatt:{9:X8}, comp:{2}, enc:{3}, clen:{4}, len:{5}, crc:{6:X8}",
			new object[]
			{
				(int)m_hostSystem,
				(int)m_versionNeeded,
				m_compressionMethod,
				m_encryptionAlgorithm,
				m_compressedSize,
				m_uncompressedSize,
				m_crc32,
				(int)m_flags,
				m_internalAttributes,
				m_externalAttributes
			});
	}

	/// <summary>
	/// Always valid. The low-value members below return the 32-bit header values, with 0xFFFFFFFF
	/// where Zip64 holds the real value.
	/// </summary>
	bool IZipEntry.IsEntryValid
	{
		get { return true; }
	}

	uint IZipEntry.CompressedSizeLow
	{
		get { return HeaderCompressedSize; }
	}

	uint IZipEntry.UncompressedSizeLow
	{
		get { return HeaderUncompressedSize; }
	}

	uint IZipEntry.HeaderOffsetLow
	{
		get { return HeaderLocalOffset; }
	}

	ushort IZipEntry.DiskNumberValue
	{
		get { return (ushort)m_diskStart; }
	}

	Encoding IZipEntry.Encoding
	{
		get { return NameEncoding; }
	}
}
