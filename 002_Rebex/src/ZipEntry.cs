/*
 * Represents one entry of a ZIP central directory, either parsed from an existing archive or built
 * for a new item, and keeps its header fields, extra fields and cached name forms in step with
 * each other. The reading constructor fills the fields from the stream and lets Zip64 and NTFS
 * extra fields override the 32-bit sizes, offset and time. The factory methods plus InitializeItem
 * prepare new entries, and SetSizes, SetEncryption and SetRelativeOffset adjust them once data is
 * written. Property setters change the in-memory values and, once the entry exists, push the
 * change to the local header through DataHandler and to the central header through PersistChange.
 * WriteCentralHeader serializes everything and clears the dirty mark.
 */
using System;
using System.IO;
using System.Text;
using Rebex.IO.Compression;

internal class ZipEntry : IZipEntry, IComparable<ZipEntry>
{
	private const ArchiveItemType OtherItemType = (ArchiveItemType) 4;
	private const EncryptionAlgorithm DescriptorEncryption = (EncryptionAlgorithm) 5;

	private ZipVersion versionMadeBy;
	private HostSystemCode hostSystem;
	private ZipVersion versionNeeded;
	private EntryFlags flags;
	private CompressionMethod compressionMethod;
	private uint dosDateTime;
	private uint crc32;
	private long compressedSize;
	private long uncompressedSize;
	private ushort pathLength;
	private ushort extraFieldLength;
	private ushort commentLength;
	private uint diskNumberStart;
	private ushort internalAttributes;
	private uint externalAttributes;
	private long headerOffset;
	private ZipItemHeader extraFields;
	/// <summary>
	/// Only checked for null here: a new directory is added to the archive's item list at the end
	/// of InitializeItem just when this is set.
	/// </summary>
	public ArchiveTree.ArchiveNode Settings;
	private ZipArchiveEditor archive;
	/// <summary>
	/// Stream position of this entry's central header, including its 4-byte signature; Rewind seeks
	/// back here to overwrite the header in place.
	/// </summary>
	private long entryPosition;
	private bool isDirty;
	private bool isDeleted;
	private bool isVirtual;
	private bool isRoot;
	private ArchiveItemType itemType;
	private string linkTarget;
	private DateTime lastModified;
	private string path;
	private byte[] pathBytes;
	private string name;
	private string normalizedPath;
	private string safeName;
	private string comment;
	private byte[] commentBytes;
	/// <summary>
	/// Where the local header is read from when DataHandler is first used; it must be set before
	/// that first access.
	/// </summary>
	private long pendingOffset;
	private LocalHeader localHeader;
	private EncryptionAlgorithm encryptionAlgorithm;

	internal LocalHeader DataHandler
	{
		// Creates and reads the local header lazily, so it costs nothing until data or header
		// updates are needed.
		get
		{
			if (localHeader == null)
			{
				localHeader = new LocalHeader(this);
				localHeader.ReadLocalHeader(pendingOffset);
			}

			return localHeader;
		}
		set { localHeader = value; }
	}

	public void SetPendingOffset(long offset)
	{
		pendingOffset = offset;
	}

	/// <summary>
	/// Drops any loaded local header so the next DataHandler access re-reads it at the new offset
	/// instead of using the stale one.
	/// </summary>
	internal void UpdateOffset(long offset)
	{
		pendingOffset = offset;
		if (localHeader == null) return;
		localHeader.Detach();
		localHeader = null;
	}

	public ZipItemHeader ExtraFields
	{
		get { return extraFields; }
	}

	public ZipArchiveEditor Archive
	{
		get { return archive; }
	}

	public Encoding NameEncoding
	{
		get
		{
			if ((flags & EntryFlags.Utf8Names) == 0) return ArchiveSettings.DefaultEncoding;
			return Encoding.UTF8;
		}
	}

	public uint CentralHeaderLength
	{
		// The fixed part of a central directory header is 46 bytes, followed by the variable
		// fields; a 10-byte path, 36-byte extra field and empty comment give 92.
		get { return 46u + (uint) pathLength + (uint) extraFieldLength + (uint) commentLength; }
	}

	public long CompressedSize
	{
		get { return compressedSize; }
	}

	public long UncompressedSize
	{
		get { return uncompressedSize; }
	}

	public long HeaderOffset
	{
		get { return headerOffset; }
	}

	private bool HasZip64Field
	{
		get { return extraFields != null && extraFields.Zip64 != null; }
	}

	private uint CompressedSizeField
	{
		// When the Zip64 extra field carries the real size, the 32-bit header slot holds the
		// 0xFFFFFFFF marker; otherwise the value is truncated to 32 bits. The two properties below
		// follow the same pattern for the uncompressed size and the local header offset.
		get
		{
			if (HasZip64Field)
			{
				long? csize = extraFields.Zip64.CompressedSize;
				if (csize.HasValue) return uint.MaxValue;
			}
			return (uint) compressedSize;
		}
	}

	private uint UncompressedSizeField
	{
		get
		{
			if (HasZip64Field)
			{
				long? size = extraFields.Zip64.UncompressedSize;
				if (size.HasValue) return uint.MaxValue;
			}
			return (uint) uncompressedSize;
		}
	}

	private uint HeaderOffsetField
	{
		get
		{
			if (HasZip64Field)
			{
				long? loffs = extraFields.Zip64.HeaderOffset;
				if (loffs.HasValue) return uint.MaxValue;
			}
			return (uint) headerOffset;
		}
	}

	public bool IsEncrypted
	{
		get
		{
			// Bit 0 of the general purpose flags marks encryption; an AES extra field also counts
			// even without that bit.
			if (((ushort) flags & 1) != 0) return true;
			return extraFields != null && extraFields.Aes != null;
		}
	}

	public EncryptionAlgorithm EncryptionAlgorithm
	{
		get { return encryptionAlgorithm; }
	}

	public ushort EncryptionKeyBits
	{
		get
		{
			// The check passes when only flag bit 0 is set, so the Aes field read below may still
			// be null.
			if (!IsEncrypted) throw new ZipException("Cannot perform operation. File is not encrypted.",
				ArchiveProblemType.InternalError);

			return extraFields.Aes.KeyBits;
		}
	}

	public bool UsesDataDescriptor
	{
		get { return (flags & EntryFlags.DataDescriptor) == EntryFlags.DataDescriptor; }
	}

	public EntryFlags Flags
	{
		get { return flags; }
	}

	public CompressionMethod StoredCompressionMethod
	{
		get { return compressionMethod; }
	}

	public CompressionMethod EffectiveCompressionMethod
	{
		get
		{
			// AES-encrypted entries store a placeholder method in the header and keep the real
			// compression method inside the AES extra field.
			if (!IsEncrypted) return compressionMethod;
			if (extraFields.Aes == null) return compressionMethod;
			return extraFields.Aes.ActualCompressionMethod;
		}
	}

	public uint DosLastModified
	{
		get { return dosDateTime; }
	}

	public uint ExternalAttributes
	{
		get { return externalAttributes; }
	}

	public uint Crc32
	{
		get { return crc32; }
	}

	public ushort PathLength
	{
		get { return pathLength; }
	}

	public ZipVersion RequiredVersion
	{
		get { return versionNeeded; }
	}

	private void RaiseRequiredVersion(ZipVersion version)
	{
		if (version > versionNeeded) versionNeeded = version;
	}

	public bool Exists
	{
		// True both for entries read from the archive and for new entries after InitializeItem;
		// MarkDeleted clears it, which stops setters from writing to the archive.
		get { return isVirtual; }
	}

	public bool IsRoot
	{
		get { return isRoot; }
	}

	public bool IsDirty
	{
		get { return isDirty; }
	}

	public long LocalHeaderOffset
	{
		get { return entryPosition; }
	}

	public bool IsDeleted
	{
		get { return isDeleted; }
	}

	public void MarkDeleted()
	{
		// A second call throws, so callers must check IsDeleted before deleting.
		if (!isDeleted)
			isDeleted = true;
		else
			throw new ZipException("Cannot perform operation. Item is already deleted.",
				ArchiveProblemType.InternalError);

		isVirtual = false;
	}

	public string LinkTarget
	{
		get { return linkTarget; }
	}

	public void SetLinkTarget(ZipItem item)
	{
		if (item.Header != this)
			throw new ZipException("Cannot perform operation. Item is not valid.",
				ArchiveProblemType.InternalError);

		if (!item.IsLink) return;

		// A symlink target stored in the Unix extra field wins; otherwise the target is read from
		// the entry data, but only for data up to 32768 bytes, and larger links leave LinkTarget
		// unchanged.
		if (extraFields.Unix != null && extraFields.Unix.SymlinkTarget != null)
		{
			linkTarget = extraFields.Unix.SymlinkTarget;
			return;
		}

		if (UncompressedSize <= 32768L)
		{
			linkTarget = archive.Context.ReadLinkTarget(item);
		}
	}

	public ArchiveItemType ItemType
	{
		get
		{
			// The result is cached in itemType; entries made by the private constructor have it
			// preset, so inference only runs for entries parsed from an archive.
			if (itemType != 0) return itemType;
			int? mode = UnixMode;

			// A Unix mode, from the extra field or the high half of the external attributes,
			// decides the type directly.
			if (mode.HasValue)
			{
				if (UnixFileModes.IsRegularFile(mode)) return (itemType = ArchiveItemType.File);
				if (UnixFileModes.IsDirectory(mode)) return (itemType = ArchiveItemType.Directory);
				if (UnixFileModes.IsSymbolicLink(mode)) return (itemType = ArchiveItemType.Link);
				return (itemType = OtherItemType);
			}

			ZipVersion version = versionNeeded;
			// Certain required-version values, or any value above 63, mark entries that are
			// neither files nor directories.
			if ((ushort) version <= 11)
			{
				if (version == ZipVersion.VolumeLabel)
				{
					return (itemType = OtherItemType);
				}
			}
			else if (version == ZipVersion.PatchData || version == ZipVersion.CentralDirectoryEncryption)
			{
				return (itemType = OtherItemType);
			}

			if ((ushort) versionNeeded > 63)
			{
				return (itemType = OtherItemType);
			}

			// Any size, CRC or compression method means real data, so the entry is a file.
			if (compressedSize != 0 || uncompressedSize != 0 || crc32 != 0 ||
			    compressionMethod != 0) return (itemType = ArchiveItemType.File);

			// An empty entry is a directory only if its path ends with '/', or with '\' when the
			// options allow backslash separators; "docs/" with zero sizes gives Directory,
			// "empty.txt" gives File.
			if (!path.EndsWith("/", StringComparison.Ordinal) &&
			    (!archive.Context.Options.AllowBackslashSeparator ||
			     !path.EndsWith("\\", StringComparison.Ordinal))) return (itemType = ArchiveItemType.File);

			return (itemType = ArchiveItemType.Directory);
		}
	}

	public FileAttributes Attributes
	{
		get
		{
			// External attributes are treated as Windows file attributes only when the host system
			// code is zero; entries from other hosts report no attributes.
			if (hostSystem == 0) return (FileAttributes) ((int) externalAttributes);
			return FileAttributes.None;
		}
	}

	public int? UnixMode
	{
		get
		{
			if (extraFields.Unix != null)
				if (extraFields.Unix.Mode != 0)
					return extraFields.Unix.Mode;

			// Unix hosts keep the mode in the upper 16 bits of the external attributes, so
			// 0x81A40000 gives 0x81A4; zero attributes give null.
			if (hostSystem == HostSystemCode.Unix && externalAttributes != 0)
				return (int) ((externalAttributes >> 16) & 0xFFFF);

			return null;
		}
	}

	public long? UnixAccessTime
	{
		get
		{
			if (extraFields.Unix != null) return extraFields.Unix.DeviceNumber;
			return null;
		}
	}

	public virtual long? UnixModifiedTime
	{
		get
		{
			if (extraFields.Unix != null) return (long) extraFields.Unix.UserId;
			return null;
		}
	}

	public virtual long? UnixChangeTime
	{
		get
		{
			if (extraFields.Unix != null) return (long) extraFields.Unix.GroupId;
			return null;
		}
	}

	public DateTime LastModified
	{
		get
		{
			// An NTFS modification time takes priority over the DOS time; the DOS "empty" date is
			// reported as DateTime.MinValue.
			if (extraFields.Ntfs != null)
			{
				DateTime? value = extraFields.Ntfs.LastModified;
				if (value != null) return value.Value;
			}

			if (lastModified == DosDateTimeConverter.EmptyDate) return DateTime.MinValue;
			return lastModified;
		}
		set
		{
			if (lastModified == value) return;
			lastModified = value;
			if (extraFields.Ntfs == null) extraFields.SetNtfsField();
			extraFields.Ntfs.LastModified = value;
			// Entries that do not exist yet are written in full later, so only the in-memory
			// value changes for them. Existing entries also rewrite the local and central headers.
			if (!Exists) return;
			// The DOS time is recomputed from the new value, and the local header is updated
			// before the extra field length is rechecked, because the NTFS field may have just
			// been added.
			dosDateTime = DosDateTimeConverter.ToDosDateTime(value);
			DataHandler.SetDosDateTime(value, DosLastModified);
			UpdateExtraFieldLength();
		}
	}

	public DateTime? LastAccessTime
	{
		get
		{
			if (extraFields.Ntfs != null) return extraFields.Ntfs.LastAccess;
			return null;
		}
		set
		{
			// The NTFS field is created before the comparison, so even setting the current value
			// can add an empty NTFS field to the extra data.
			if (extraFields.Ntfs == null) extraFields.SetNtfsField();
			var curr = extraFields.Ntfs.LastAccess;
			var @new = value;
			if (curr == @new) return;

			extraFields.Ntfs.LastAccess = value;
			if (!Exists) return;

			DataHandler.SetExtendedModifiedTime(value);
			UpdateExtraFieldLength();
		}
	}

	public DateTime? CreationTime
	{
		get
		{
			if (extraFields.Ntfs != null) return extraFields.Ntfs.Creation;
			return null;
		}
		set
		{
			if (extraFields.Ntfs == null) extraFields.SetNtfsField();
			var curr = extraFields.Ntfs.Creation;
			var @new = value;
			if (curr == @new) return;

			extraFields.Ntfs.Creation = value;
			if (!Exists) return;

			DataHandler.SetExtendedAccessTime(value);
			UpdateExtraFieldLength();
		}
	}

	public string Path
	{
		get { return path; }
		set
		{
			// Directory paths get a trailing "/" appended; the byte-count limit applies to the
			// path including it.
			switch (ItemType)
			{
				case ArchiveItemType.Directory:
					value = value + "/";
					break;
			}

			int len = NameEncoding.GetByteCount(value);
			if (len > ushort.MaxValue)
			{
				throw new ZipException(
					"Absolute path within the ZIP archive is too long.",
					ArchiveProblemType.InvalidPath);
			}

			// Clearing the cached forms makes PathBytes, Name, NormalizedPath and SafeName
			// recompute from the new path.
			path = value;
			pathBytes = null;
			name = null;
			normalizedPath = null;
			safeName = null;

			if (!Exists) return;
			DataHandler.SetRawName(PathBytes, (ushort) len);

			uint extf = 0;
			bool pathLenChange = pathLength != len;
			if (pathLenChange)
			{
				// The old central header length is captured before pathLength changes, so the
				// archive's item list can move the following headers by the difference.
				extf = CentralHeaderLength;
				pathLength = (ushort) len;
			}

			PersistChange(pathLenChange, extf);
		}
	}

	public byte[] PathBytes
	{
		get { if (pathBytes == null) pathBytes = NameEncoding.GetBytes(path); return pathBytes; }
	}

	public string Name
	{
		get
		{
			if (name == null)
			{
				// The name is derived from the raw path through the archive options; an empty
				// result becomes "_" when ReplaceEmptyNames is set.
				name = PathHelper.ToArchiveName(Archive.Context.Options, path, false);
				if (name.Length == 0 && archive.Context.Options.ReplaceEmptyNames)
				{
					name = "_";
				}
			}

			return name;
		}
	}

	public string NormalizedPath
	{
		get
		{
			if (normalizedPath == null)
			{
				// Uses the platform separator and a leading separator, so on a system using '\'
				// the path "dir/a.txt" becomes "\dir\a.txt".
				if (ArgumentValidator.DirectorySeparator != '/')
					normalizedPath = Name.Replace('/', ArgumentValidator.DirectorySeparator);
				else
					normalizedPath = Name;

				if (normalizedPath.Length > 0 && normalizedPath[0] != ArgumentValidator.DirectorySeparator)
					normalizedPath = ArgumentValidator.DirectorySeparator + normalizedPath;
			}

			return normalizedPath;
		}
	}

	public string FileName
	{
		get { return Name; }
	}

	public string SafeName
	{
		get
		{
			if (safeName == null) safeName = PathHelper.GetFileName(Name);
			return safeName;
		}
	}

	public string Comment
	{
		get { return comment; }
		set
		{
			// Null is stored as an empty string, so CommentBytes never encodes null.
			if (value == null) value = string.Empty;
			if (comment == value) return;

			int len = NameEncoding.GetByteCount(value);
			if (len > ushort.MaxValue) throw new ArgumentException("Comment is too long.", "value");

			comment = value;
			commentBytes = null;

			if (!Exists) return;
			uint extf = 0;
			bool commLenChange = commentLength != len;
			if (commLenChange)
			{
				extf = CentralHeaderLength;
				commentLength = (ushort) len;
			}

			PersistChange(commLenChange, extf);
		}
	}

	public byte[] CommentBytes
	{
		get { if (commentBytes == null) commentBytes = NameEncoding.GetBytes(comment); return commentBytes; }
	}

	private void PersistChange(bool lengthChanged, uint previousLength)
	{
		// When no operation is running, the change is only recorded in the item list and the entry
		// is marked dirty for a later save.
		if (!archive.Context.IsBusy)
		{
			archive.Items.Update(this, lengthChanged, previousLength);
			isDirty = true;
			return;
		}

		// During an operation, a changed header length needs the item list to relocate entries and
		// write access; an unchanged length lets the central header be overwritten where it is.
		if (lengthChanged)
		{
			archive.Items.Update(this, lengthChanged, previousLength);
			archive.Items.Require(ArchiveAccess.Write);
		}
		else
		{
			Rewind();
		}

		// The local header is rewritten in both busy cases, after the central-directory handling.
		DataHandler.WriteHeaderAtOffset();
	}

	private void UpdateExtraFieldLength()
	{
		bool timestampsLenChange = false;
		uint extf = 0;

		// Only a change in the serialized extra field size counts as a length change; the previous
		// central header length is taken before extraFieldLength is updated.
		if (extraFieldLength != extraFields.DataLength)
		{
			timestampsLenChange = true;
			extf = CentralHeaderLength;
			extraFieldLength = extraFields.DataLength;
		}

		PersistChange(timestampsLenChange, extf);
	}

	public static ZipEntry CreateVirtual(ZipArchiveEditor editor, string entryPath, EntryLocation location)
	{
		return new ZipEntry(editor, entryPath, true, location);
	}

	internal static ZipEntry CreateRoot(ZipArchiveEditor editor)
	{
		// The root gets an empty name and the bare separator as its safe and normalized forms;
		// isRoot makes InitializeItem refuse it.
		ZipEntry root = CreateVirtual(editor, string.Empty, new EntryLocation());
		root.name = string.Empty;
		root.safeName = root.normalizedPath = ArgumentValidator.DirectorySeparator.ToString();
		root.isRoot = true;
		return root;
	}

	public static ZipEntry CreateVirtualDirectory(ZipArchiveEditor editor, string entryPath, EntryLocation location)
	{
		entryPath = PathHelper.ToArchiveName(editor.Context.Options, entryPath, false);
		// The constructor appends "/" for directories, and InitializeDirectory then fills the
		// header fields.
		ZipEntry rt = new ZipEntry(editor, entryPath, true, location);
		rt.InitializeDirectory();
		return rt;
	}

	public static ZipEntry CreateItem(ZipArchiveEditor editor, string entryPath, EntryOptions zip64Mode, CompressionMethod method, EntryLocation location, EntryFlags entryFlags, ZipVersion minimumVersion, FileAttributes attributes)
	{
		entryPath = PathHelper.ToArchiveName(editor.Context.Options, entryPath, false);
		// Paths are normalized into archive form before the length check in the constructor.
		ZipEntry it = new ZipEntry(editor, entryPath, false, location);
		it.InitializeItem(zip64Mode, method, entryFlags, minimumVersion, attributes);
		return it;
	}

	private ZipEntry(ZipArchiveEditor editor, string entryPath, bool isDirectory, EntryLocation location)
	{
		archive = editor;
		if (!isDirectory)
		{
			// Setting itemType here means ItemType never infers the type for created entries.
			itemType = ArchiveItemType.File;
			path = entryPath;
		}
		else
		{
			itemType = ArchiveItemType.Directory;
			path = entryPath + "/";
		}

		// Flags are still zero here, so the length is measured in the default encoding;
		// InitializeItem measures it again after switching to UTF-8 names.
		int len = NameEncoding.GetByteCount(path);
		if (len > ushort.MaxValue) throw PathNormalizer.CreateException("Path is too long ({0}).", len);

		lastModified = location.Modified;

		extraFields = new ZipItemHeader(this);
		comment = string.Empty; // default value

		// An NTFS extra field is added only when an access or creation time is supplied.
		if (location.Accessed.HasValue || location.Created.HasValue)
		{
			extraFields.SetNtfsField();
			extraFields.Ntfs.LastAccess = location.Accessed;
			extraFields.Ntfs.Creation = location.Created;
		}
	}

	/// <summary>
	/// Creates an instance from an existing central directory entry in the archive.
	/// </summary>
	/// <param name="editor">Archive being read.</param>
	/// <param name="limit">Position beyond which the entry must not extend.</param>
	public ZipEntry(ZipArchiveEditor editor, long limit)
	{
		// The caller has already read the 4-byte central header signature, which is why the entry
		// position is the stream position minus 4.
		var r = editor.Stream;

		archive = editor;
		isVirtual = true;
		entryPosition = r.Position - 4; // position in archive

		versionMadeBy = (ZipVersion) r.ReadByte();
		hostSystem = (HostSystemCode) r.ReadByte();
		versionNeeded = (ZipVersion) r.ReadUInt16(); // VNeeded
		flags = (EntryFlags) r.ReadUInt16(); // Flags
		compressionMethod = (CompressionMethod) r.ReadUInt16(); // CM
		dosDateTime = r.ReadUInt32();
		DosDateTimeConverter.FromDosDateTime(dosDateTime, out lastModified);
		crc32 = r.ReadUInt32(); // CRC
		compressedSize = r.ReadUInt32(); // CSize
		uncompressedSize = r.ReadUInt32(); // USize
		pathLength = r.ReadUInt16(); // PLength
		extraFieldLength = r.ReadUInt16(); // ELength
		commentLength = r.ReadUInt16(); // CLength
		diskNumberStart = r.ReadUInt16(); // DiskNumberStart
		internalAttributes = r.ReadUInt16(); // InternalAttr
		externalAttributes = r.ReadUInt32(); // ExternalAttr
		headerOffset = r.ReadUInt32(); // RelOffsetOfLocalHeader

		// Each variable-length part is checked against the limit before reading, so a bad length
		// fails as a corrupted archive instead of reading past the central directory.
		if (r.Position + pathLength > limit) throw new ZipException(
			"Invalid or corrupted ZIP archive.", new ZipException(
				"File name length refers beyond the valid position.",
				ArchiveProblemType.CorruptedArchive));

		path = r.ReadString(pathLength, NameEncoding);
		if (r.Position + extraFieldLength > limit) throw new ZipException(
			"Invalid or corrupted ZIP archive.", new ZipException(
				"Extra field length refers beyond the valid position.",
				ArchiveProblemType.CorruptedArchive));

		extraFields = new ZipItemHeader(this, r, extraFieldLength);
		// Zip64 values replace the 32-bit sizes, offset and disk number only for those fields
		// actually present in the extra field.
		if (extraFields.Zip64 != null)
		{
			var csize = extraFields.Zip64.CompressedSize;
			if (csize != null) compressedSize = csize.Value;

			var usize = extraFields.Zip64.UncompressedSize;
			if (usize != null) uncompressedSize = usize.Value;

			var loffs = extraFields.Zip64.HeaderOffset;
			if (loffs != null) headerOffset = loffs.Value;

			var diskno = extraFields.Zip64.DiskStart;
			if (diskno != null) diskNumberStart = diskno.Value;
		}

		if (extraFields.Ntfs != null)
		{
			var value = extraFields.Ntfs.LastModified;
			if (value != null) lastModified = value.Value;
		}

		// The algorithm comes from the AES field, then the strong-encryption field, then the
		// strong-encryption flag alone.
		if (extraFields.Aes != null) encryptionAlgorithm = extraFields.Aes.Algorithm;
		else if (extraFields.StrongEncryption != null) encryptionAlgorithm = extraFields.StrongEncryption.Algorithm;
		else if ((flags & EntryFlags.StrongEncryption) == EntryFlags.StrongEncryption) encryptionAlgorithm = EncryptionAlgorithm.Zip20;

		// Stored, unencrypted data must have equal compressed and uncompressed sizes; a mismatch
		// is treated as corruption.
		if (compressionMethod == 0 && !IsEncrypted)
		{
			if (compressedSize != uncompressedSize) throw new ZipException(
				"Invalid or corrupted ZIP archive.", new ZipException(
					"Compressed length and uncompressed length differ although data is stored uncompressed.",
					ArchiveProblemType.CorruptedArchive));
		}

		if (r.Position + commentLength > limit) throw new ZipException(
			"Invalid or corrupted ZIP archive.", new ZipException(
				"Comment length refers beyond the valid position.",
				ArchiveProblemType.CorruptedArchive));

		comment = r.ReadStringAndBytes(out commentBytes, commentLength, NameEncoding);
		// Any nonzero starting disk, including one taken from the Zip64 field, makes the whole
		// read fail.
		if (diskNumberStart > 0) throw new ZipException(
			"Multidisk archives are not supported.", ArchiveProblemType.UnsupportedFeature);
	}

	public bool CanExtract(bool followLinks)
	{
		var type = ItemType;

		// Directories are always extractable; links only when following links; file and link data
		// then go through the compression and encryption checks.
		switch (type)
		{
			case ArchiveItemType.Link:
				if (!followLinks) return false;
				break;

			case ArchiveItemType.File:
				break;

			case ArchiveItemType.Directory:
				return true;

			default:
				return false;
		}

		if (!ZipArchive.IsDeflateMethod(EffectiveCompressionMethod)) return false;
		if (!IsEncrypted) return true;
		if (!ZipArchive.IsAdvancedEncryption(EncryptionAlgorithm)) return false;
		if (extraFields == null || extraFields.Aes != null || extraFields.StrongEncryption == null) return true;
		return ZipArchive.IsUnsupportedEntryKind(extraFields.StrongEncryption.Flags);
	}

	public void InitializeDirectory()
	{
		if (ItemType != ArchiveItemType.Directory)
			throw new ZipException("Cannot perform operation. Item is not a directory.",
				ArchiveProblemType.InternalError);

		// Directories are created with no compression and attributes marking a directory.
		InitializeItem(EntryOptions.Auto, CompressionMethod.NoCompression, 0, ZipVersion.Deflate, FileAttributes.Directory);
	}

	public void InitializeItem(EntryOptions zip64Mode, CompressionMethod method, EntryFlags entryFlags, ZipVersion minimumVersion, FileAttributes attributes)
	{
		bool deleted = IsDeleted;
		if (deleted) throw new ZipException("Cannot perform operation. Item is deleted.",
			ArchiveProblemType.InternalError);

		bool root = IsRoot;
		if (root) throw new ZipException("Cannot perform operation. Item is root.",
			ArchiveProblemType.InternalError);

		// Only fresh entries may be initialized; entries read from the archive already
		// exist.
		if (Exists) throw new ZipException("Cannot perform operation. Item is not virtual.",
			ArchiveProblemType.InternalError);

		// Every new entry gets an NTFS field holding its modification time, unless one is already
		// set.
		if (extraFields.Ntfs == null) extraFields.SetNtfsField();
		if (extraFields.Ntfs.LastModified == null) extraFields.Ntfs.LastModified = lastModified;

		bool deferZip64 = false;
		switch (zip64Mode)
		{
			case EntryOptions.Never:
				// Once the archive data end reaches 0xFFFFFFFF, a new header offset no longer fits
				// in 32 bits, so Never fails there, Auto and OnDemand fall through to Always, and
				// Always records the offset in Zip64.
				if (archive.Header.DataEnd >= uint.MaxValue)
					throw new ZipException("Unable to add file without the Zip64 extension (archive is too large).",
						ArchiveProblemType.OperationFailure);
				break;

			case EntryOptions.Always:
				extraFields.SetZip64Field();
				// Zip64 sizes start at zero and are filled in by SetSizes after the data is
				// written.
				extraFields.Zip64.CompressedSize = 0;
				extraFields.Zip64.UncompressedSize = 0;
				RaiseRequiredVersion(ZipVersion.Zip64); // minimum zip64-capable version
				if (archive.Header.DataEnd >= uint.MaxValue)
					extraFields.Zip64.HeaderOffset = archive.Header.DataEnd;
				break;

			case EntryOptions.Auto:
				if (archive.Header.DataEnd >= uint.MaxValue) goto case EntryOptions.Always;
				break;

			case EntryOptions.OnDemand:
				if (archive.Header.DataEnd >= uint.MaxValue) goto case EntryOptions.Always;
				// OnDemand reserves nothing now; the flag is passed to the local header so Zip64
				// can be added later if the sizes need it.
				deferZip64 = true;
				break;

			default:
				throw new ZipException("Invalid Zip64Mode.", ArchiveProblemType.InternalError);
		}

		versionMadeBy = ZipVersion.Zip64;
		hostSystem = HostSystemCode.MsDos; // pack as MS-DOS
		RaiseRequiredVersion(minimumVersion); // store minimum required to extract
		// The UTF-8 flag changes NameEncoding, so the path length below is measured in UTF-8.
		flags = entryFlags | (EntryFlags.Utf8Names); // store names as UTF-8
		compressionMethod = method; // store compression method
		dosDateTime = DosDateTimeConverter.ToDosDateTime(lastModified); // store datetime

		int len = NameEncoding.GetByteCount(path);
		if (len > ushort.MaxValue) throw PathNormalizer.CreateException("Path is too long ({0}).", len);

		pathLength = (ushort) len;
		extraFieldLength = extraFields.DataLength;
		commentLength = (ushort) NameEncoding.GetByteCount(comment);
		externalAttributes = (uint) attributes;
		// A new entry's local header is placed at the current end of archive data.
		headerOffset = archive.Header.DataEnd;

		DataHandler = new LocalHeader(this);
		DataHandler.InitializeFromCentral(deferZip64);
		isVirtual = true;
		isDirty = true;

		// Directories have no data, so their local header is written immediately; files wait for
		// their data to be written.
		if (ItemType != ArchiveItemType.Directory) return;

		DataHandler.WriteHeaderAtOffset();
		if (Settings != null) archive.Items.Add(this);
	}

	public void SetSizes(EntryOptions zip64Mode, uint crc, long compressed, long uncompressed)
	{
		crc32 = crc;
		compressedSize = compressed;
		uncompressedSize = uncompressed;

		if (extraFields.Zip64 != null)
		{
			extraFields.Zip64.CompressedSize = compressed;
			extraFields.Zip64.UncompressedSize = uncompressed;
		}
		else if (compressed >= uint.MaxValue || uncompressed >= uint.MaxValue)
		{
			if (zip64Mode == EntryOptions.Never) throw new ZipException(
				"Unable to add file without the Zip64 extension (file is too long).",
				ArchiveProblemType.OperationFailure);

			extraFields.SetZip64Field();
			extraFields.Zip64.CompressedSize = compressed;
			extraFields.Zip64.UncompressedSize = uncompressed;

			extraFieldLength = extraFields.DataLength;
			RaiseRequiredVersion(ZipVersion.Zip64);
		}

		DataHandler.PrepareZip64();
	}

	public void SetEncryption(EncryptionAlgorithm algorithm, int keyBits, CompressionMethod method, CompressionMethod storedMethod)
	{
		// The chosen algorithm can also set the flag bit with value 8 in addition to the
		// strong-encryption flag.
		if (algorithm == DescriptorEncryption)
			flags = (EntryFlags) ((ushort) flags | 8);

		flags |= EntryFlags.StrongEncryption;
		compressionMethod = storedMethod;
		encryptionAlgorithm = algorithm;
		extraFields.SetAesField(algorithm, keyBits, method);
		extraFieldLength = extraFields.DataLength;
		// The local header takes the new extra fields so both headers describe the encryption the
		// same way.
		DataHandler.ReadExtraFields(extraFields);
	}

	public void Rewind()
	{
		archive.Stream.Seek(entryPosition, SeekOrigin.Begin);
		WriteCentralHeader();
	}

	public void WriteHeaderAtCurrent()
	{
		// The current stream position becomes the entry's new central header position for later
		// in-place rewrites.
		entryPosition = archive.Stream.Position;
		WriteCentralHeader();
	}

	private void WriteCentralHeader()
	{
		if (!Exists) throw new ZipException("Cannot perform operation. Item is virtual.",
			ArchiveProblemType.InternalError);

		// These checks make sure the stored length fields match the bytes written below; a
		// mismatch would corrupt every following header.
		if (pathLength != PathBytes.Length) throw new ZipException("Cannot perform operation. Unexpected path length.",
			ArchiveProblemType.InternalError);

		if (extraFieldLength != extraFields.DataLength) throw new ZipException("Cannot perform operation. Unexpected extra field length.",
			ArchiveProblemType.InternalError);

		if (commentLength != CommentBytes.Length) throw new ZipException("Cannot perform operation. Unexpected comment length.",
			ArchiveProblemType.InternalError);

		var w = archive.Stream;

		w.WriteUInt32(0x02014B50); // central directory signature
		w.WriteByte((byte) versionMadeBy); // VMade
		w.WriteByte((byte) hostSystem); // host system
		w.WriteUInt16((ushort) versionNeeded); // VNeeded
		w.WriteUInt16((ushort) flags);
		w.WriteUInt16((ushort) compressionMethod);
		w.WriteUInt32(dosDateTime); // Dostime
		w.WriteUInt32(crc32); // CRC
		w.WriteUInt32(CompressedSizeField);
		w.WriteUInt32(UncompressedSizeField);
		w.WriteUInt16(pathLength); // PLength
		w.WriteUInt16(extraFieldLength); // ELength
		w.WriteUInt16(commentLength); // CLength
		w.WriteUInt16((ushort) diskNumberStart); // DiskNumberStart
		w.WriteUInt16(internalAttributes);
		w.WriteUInt32(externalAttributes); // Xattr
		w.WriteUInt32(HeaderOffsetField);
		w.Write(PathBytes, 0, pathLength); // FName
		if (extraFieldLength > 0) extraFields.WriteTo(w);
		if (commentLength > 0) w.Write(CommentBytes, 0, commentLength);

		// After a successful write the in-memory entry and the archive agree again.
		isDirty = false;
	}

	public bool SetRelativeOffset(long offset)
	{
		DataHandler.OriginalHeaderPosition = archive.Header.BaseOffset + offset;
		headerOffset = offset;

		// An offset of 0xFFFFFFFF or more goes into the Zip64 field, creating it if needed; the
		// return value tells whether the Zip64 offset was added or removed, meaning the header
		// length changed.
		if (offset >= uint.MaxValue)
		{
			if (extraFields.Zip64 == null)
			{
				extraFields.SetZip64Field();
				RaiseRequiredVersion(ZipVersion.Zip64);
			}

			bool added = !extraFields.Zip64.HeaderOffset.HasValue;
			extraFields.Zip64.HeaderOffset = offset;
			extraFieldLength = extraFields.DataLength;
			return added;
		}

		if (extraFields.Zip64 == null) return false;

		bool removed = extraFields.Zip64.HeaderOffset.HasValue;
		extraFields.Zip64.HeaderOffset = null;
		extraFieldLength = extraFields.DataLength;
		return removed;
	}

	public bool NeedsRewrite()
	{
		bool lupdate = DataHandler.RefreshHeader();

		// If the refreshed local header lacks flag bit 8 while the central flags have
		// DescriptorPresent, the XOR clears that flag and marks the entry dirty.
		if (((ushort) DataHandler.Flags & 8) == 0 && (flags & EntryFlags.DescriptorPresent) != 0)
		{
			flags ^= EntryFlags.DescriptorPresent;
			isDirty = true;
		}

		return isDirty | lupdate;
	}

	public void SeekToData()
	{
		archive.Stream.Seek(DataHandler.DataStartPosition, SeekOrigin.Begin);
	}

	public int CompareTo(ZipEntry other)
	{
		// Entries sort by local header offset, that is, by their data's order in the archive.
		return HeaderOffset.CompareTo(other.HeaderOffset);
	}

	public override string ToString()
	{
		return path;
	}

	public string ToDebugString()
	{
		return StringFormatter.Format("ver:{0}, vneed:{1}, flags:{7:X4}, iatt:{8:X4}, eatt:{9:X8}, comp:{2}, enc:{3}, clen:{4}, len:{5}, crc:{6:X8}",
			(int) (byte) hostSystem, (int) (ushort) versionNeeded, compressionMethod, encryptionAlgorithm, compressedSize, uncompressedSize, crc32, (int) (ushort) flags, internalAttributes, externalAttributes);
	}

	bool IZipEntry.IsEntryValid
	{
		get { return true; }
	}

	uint IZipEntry.CompressedSizeLow
	{
		// These return the 32-bit header slots, with the Zip64 marker where the real value is in
		// the extra field.
		get { return CompressedSizeField; }
	}

	uint IZipEntry.UncompressedSizeLow
	{
		get { return UncompressedSizeField; }
	}

	uint IZipEntry.HeaderOffsetLow
	{
		get { return HeaderOffsetField; }
	}

	ushort IZipEntry.DiskNumberValue
	{
		get { return (ushort) diskNumberStart; }
	}
}
