/*
 * Reads and writes the end-of-central-directory record that closes a ZIP archive, and defines the
 * event-argument types used to report problems and progress. The constructor either starts an
 * empty record or locates and parses the record at the end of an existing stream. When the 16-bit
 * or 32-bit fields cannot hold the real values, it switches to the Zip64 end record and locator.
 * WriteRecord and WriteComment serialize the state back through the editor's shared stream, so the
 * stream position when they are called matters. ZipProgressChangedEventArgs fixes its overall
 * percentage when built and works out the per-file percentage live, so callers use Snapshot after
 * changing the counters.
 */
using System;
using System.ComponentModel;
using System.IO;
using Rebex.IO.Compression;

/// <summary>
/// Holds every field of the end-of-central-directory record in memory, with 64-bit counts and
/// sizes, and rebuilds the clamped classic fields from them only when writing.
/// </summary>
internal class EndOfCentralDirectory
{
	// length of the EOCDR without the comment
	const long RecordLength = 22;
	// length of the Zip64 EOCDR locator
	const long LocatorLength = 20;
	// EOCDR signature
	const uint Signature = 0x06054B50;

	// the archive the record belongs to
	readonly ZipArchiveEditor _editor;
	// number of this disk
	ushort _eocdrDiskNumber;
	// number of disk where CDS begins
	ushort _cdsDiskNumber;
	// number of entries on this disk
	long _thisDiskEntryCount;
	// total number of entries in the CDS
	long _totalDiskEntryCount;
	// size of the CDS (in bytes)
	long _cdsRecordSize;
	// offset of the CDS relative to the start of the archive
	long _cdsOffset;
	// ZIP file comment length
	ushort _commentLength;
	// ZIP file comment
	string _comment;
	// encoded ZIP file comment
	byte[] _commentBytes;

	// Zip64 EOCDR
	Zip64EndRecord _zip64Record;
	// Zip64 EOCDR locator
	Zip64Locator _eocdrLocator;
	// position of the EOCDR in the stream
	long _eocdrOffset;
	// true, if the record has changes that were not written yet
	bool _modified;
	// true, if there are bytes before or after the ZIP structures (SFX, or compromised archive)
	bool _containsTrailingGarbage;

	/// <summary>
	/// Absolute stream position where the archive data begins. The constructor derives it so that
	/// the central directory offsets, which are relative, can be mapped onto the stream; it stays 0
	/// for a newly created record.
	/// </summary>
	public readonly long ArchiveStartOffset;

	internal bool HasTrailingData => _containsTrailingGarbage;

	/// <summary>
	/// Every read and write goes through the editor's stream, so each method here moves the shared
	/// stream position.
	/// </summary>
	internal LittleEndianReader BaseStream => _editor.Stream;

	/// <summary>
	/// A value counts as overflowing once it reaches the all-ones marker of its classic field,
	/// because that marker means "see Zip64". Only the total entry count is tested;
	/// IncrementEntries changes both counts equally, and the constructor rejects records where they
	/// differ.
	/// </summary>
	bool HasOverflows
	{
		get
		{
			return _cdsRecordSize >= 0xFFFFFFFF ||
				   _cdsOffset >= 0xFFFFFFFF ||
				   _totalDiskEntryCount >= 0xFFFF;
		}
	}

	Zip64EndRecord Zip64
	{
		get
		{
			// The record is created on first use; the assignments below run on every access so
			// that a write always carries the current counts, size and offset.
			if (_zip64Record == null)
			{
				_zip64Record = new Zip64EndRecord(this);
			}
			_zip64Record.EntriesOnDisk = _thisDiskEntryCount;
			_zip64Record.TotalEntries = _totalDiskEntryCount;
			_zip64Record.CentralDirectorySize = _cdsRecordSize;
			_zip64Record.CentralDirectoryOffset = _cdsOffset;
			return _zip64Record;
		}
	}

	Zip64Locator ZipLocator
	{
		get
		{
			if (_eocdrLocator == null)
			{
				_eocdrLocator = new Zip64Locator(this);
			}
			// The Zip64 end record is written right after the central directory, so the locator
			// always points at CentralDirectoryEnd.
			_eocdrLocator.RecordOffset = CentralDirectoryEnd;
			return _eocdrLocator;
		}
	}

	public long EntriesOnDisk => _thisDiskEntryCount;

	public ushort ShortEntriesOnDisk
	{
		get
		{
			// The clamp depends on the total count, not this disk's count; the two are kept equal,
			// so both short fields switch to 0xFFFF together.
			if (_totalDiskEntryCount < 0xFFFF) return (ushort)_thisDiskEntryCount;
			else return 0xFFFF;
		}
	}

	// total number of entries in the central directory
	public long TotalEntries => _totalDiskEntryCount;

	public ushort ShortTotalEntries
	{
		get
		{
			if (_totalDiskEntryCount < 0xFFFF) return (ushort)_totalDiskEntryCount;
			else return 0xFFFF;
		}
	}

	/// <summary>
	/// Adds the same amount to both counts so they stay equal, which the reader and the clamped
	/// fields depend on.
	/// </summary>
	public void IncrementEntries(long count)
	{
		_thisDiskEntryCount += count;
		_totalDiskEntryCount += count;
	}

	// size of the central directory (in bytes)
	public long CentralDirectorySize
	{
		get
		{
			return _cdsRecordSize;
		}
		set
		{
			_cdsRecordSize = value;
		}
	}

	public uint CentralDirectorySizeField
	{
		get
		{
			// For example, a 5,000,000,000-byte directory is written as 0xFFFFFFFF here, and its
			// real size goes into the Zip64 record.
			if (_cdsRecordSize < 0xFFFFFFFF) return (uint)_cdsRecordSize;
			else return 0xFFFFFFFF;
		}
	}

	// offset of the central directory relative
	// to the start of the archive
	public long CentralDirectoryOffset
	{
		get
		{
			return _cdsOffset;
		}
		set
		{
			_cdsOffset = value;
		}
	}

	public uint CentralDirectoryOffsetField
	{
		get
		{
			if (_cdsOffset < 0xFFFFFFFF) return (uint)_cdsOffset;
			else return 0xFFFFFFFF;
		}
	}

	// absolute position of the CDS in the stream
	public long ArchiveCentralDirectoryOffset => ArchiveStartOffset + CentralDirectoryOffset;

	// absolute position of the stream right after the CDS
	public long CentralDirectoryEnd => ArchiveCentralDirectoryOffset + CentralDirectorySize;

	// expected EOCDR position (after the Zip64 structures, if any)
	long RecordPosition
	{
		get
		{
			// With overflow, the Zip64 end record and the 20-byte locator sit between the
			// directory and this record. For example, a directory ending at 4096 puts the record
			// at 4096 + Zip64.RecordSize + 20.
			if (HasOverflows) return CentralDirectoryEnd + Zip64.RecordSize + LocatorLength;
			return CentralDirectoryEnd;
		}
	}

	// absolute position of the stream right after the ZIP structures
	public long ArchiveEndPosition => RecordPosition + RecordLength + _commentLength;

	public bool IsModified => _modified;

	public string Comment
	{
		get { return _comment; }
		set
		{
			// A null comment is stored as empty. If the value has not changed, nothing is
			// re-encoded and the record is not marked modified.
			if (value == null) value = string.Empty;
			if (_comment == value) return;

			// The length field counts encoded bytes, not characters, so multi-byte characters can
			// push a shorter string past the 65535-byte limit.
			int length = ArchiveSettings.DefaultEncoding.GetByteCount(value);
			if (length > 0xFFFF)
				throw new ArgumentException("Comment is too long.", nameof(value));

			_comment = value;
			// Clearing the cache makes CommentBytes re-encode the new text the next time it is
			// written.
			_commentBytes = null;
			_commentLength = (ushort)length;

			// In immediate-save mode the comment is rewritten in place at once; otherwise the
			// change waits until the record is written, as the modified flag shows.
			if (_editor.Context.SaveImmediately)
				WriteComment(true);
			else
				_modified = true;
		}
	}

	byte[] CommentBytes
	{
		get
		{
			if (_commentBytes == null)
			{
				_commentBytes = ArchiveSettings.DefaultEncoding.GetBytes(_comment);
			}
			return _commentBytes;
		}
	}

	/// <summary>
	/// With create set, this starts an empty record with zero counts. Otherwise it parses the
	/// existing record, fills in the Zip64 values if present, and derives ArchiveStartOffset,
	/// throwing ZipException on any inconsistency.
	/// </summary>
	public EndOfCentralDirectory(ZipArchiveEditor editor, bool create)
	{
		_editor = editor;
		if (create)
		{
			_comment = string.Empty;
			if (_editor.Context.SaveImmediately && !_editor.Context.IsReadOnly)
			{
				// An empty archive has RecordPosition 0, and WriteRecord insists that the stream
				// is already there.
				BaseStream.Seek(0, SeekOrigin.Begin);
				WriteRecord(true);
			}
			return;
		}

		// stream length, at least for the EOCD length
		if (BaseStream.Length < RecordLength)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("ZIP archive is too short.", ArchiveProblemType.CorruptedArchive));

		// search the stream backward for the
		// 4-byte End Of Central Directory Record (EOCDR) signature
		_eocdrOffset = BaseStream.FindSignature(Signature, BaseStream.Length - RecordLength, 65513);
		// A negative result means no signature was found. The reads after this block start right
		// after the signature that was found.
		if (_eocdrOffset < 0)
		{
			if (BaseStream.Length > 2)
			{
				// check whether the file is GZIP
				BaseStream.Position = 0;
				// Before reporting a missing directory, the first two bytes are checked for the
				// gzip magic number 1F 8B, so that a gzip file gets a more specific message.
				int[] magic = new int[] { BaseStream.ReadByte(), BaseStream.ReadByte() };
				if (magic[0] == 0x1F && magic[1] == 0x8B)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Archive seems to be using GZIP format. Please use Gzip class instead.", ArchiveProblemType.CorruptedArchive));
			}

			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("ZIP archive doesn't contain central directory structure.", ArchiveProblemType.CorruptedArchive));
		}

		_eocdrDiskNumber = BaseStream.ReadUInt16();
		_cdsDiskNumber = BaseStream.ReadUInt16();

		// Only single-disk archives are accepted; any nonzero disk number aborts parsing.
		if (_eocdrDiskNumber > 0 || _cdsDiskNumber > 0)
			throw new ZipException("Multidisk archives are not supported.", ArchiveProblemType.UnsupportedFeature);

		// These classic fields may hold overflow markers; the Zip64 block below replaces them with
		// the real 64-bit values.
		_thisDiskEntryCount = BaseStream.ReadUInt16();
		_totalDiskEntryCount = BaseStream.ReadUInt16();
		_cdsRecordSize = BaseStream.ReadUInt32();
		_cdsOffset = BaseStream.ReadUInt32();
		_commentLength = BaseStream.ReadUInt16();

		// The comment length comes from the file, so it is checked against the bytes left in the
		// stream before it is read.
		if (BaseStream.BytesRemaining < _commentLength)
		{
			throw new ZipException("Invalid or corrupted ZIP archive.",
				new ZipException("ZIP comment length refers beyond the stream.",
				ArchiveProblemType.CorruptedArchive));
		}

		_comment = BaseStream.ReadStringAndBytes(out _commentBytes, _commentLength, ArchiveSettings.DefaultEncoding);

		// Any bytes after the comment mean the stream holds more than the ZIP structures.
		if (BaseStream.Position != BaseStream.Length)
			_containsTrailingGarbage = true;

		// the Zip64 EOCDR locator precedes the EOCDR
		long locatorOffset = _eocdrOffset - LocatorLength;
		// Zip64 is used when a classic field holds an overflow marker, or when a locator is found
		// just before this record even though no field overflowed.
		if (HasOverflows || Zip64Locator.ExistsAt(this, locatorOffset))
		{
			_eocdrLocator = new Zip64Locator(this, locatorOffset);
			_zip64Record = new Zip64EndRecord(this, _eocdrLocator.RecordOffset, locatorOffset);
			_thisDiskEntryCount = _zip64Record.EntriesOnDisk;
			_totalDiskEntryCount = _zip64Record.TotalEntries;
			_cdsRecordSize = _zip64Record.CentralDirectorySize;
			_cdsOffset = _zip64Record.CentralDirectoryOffset;
		}

		// ValidateVersion runs first, so an archive needing an unsupported format version reports
		// that instead of a generic corruption error.
		if (_thisDiskEntryCount != _totalDiskEntryCount)
		{
			ValidateVersion();
			throw new ZipException(
				"Invalid or corrupted ZIP archive.",
				new ZipException("This disk entries count and total entries count differ in the end-of-central-directory record.", ArchiveProblemType.CorruptedArchive));
		}

		// The central directory ends where the next structure begins: this record without Zip64,
		// or the Zip64 end record with it. For example, a record at 1000 with a 200-byte directory
		// at relative offset 700 gives a start of 100.
		if (_zip64Record == null)
			ArchiveStartOffset = _eocdrOffset - CentralDirectorySize - CentralDirectoryOffset;
		else
			ArchiveStartOffset = _eocdrLocator.RecordOffset - CentralDirectorySize - CentralDirectoryOffset;

		// A negative start means the stored size and offset point before the beginning of the
		// stream.
		if (ArchiveStartOffset < 0)
		{
			throw new ZipException(
				"Invalid or corrupted ZIP archive.",
				new ZipException("ZIP archive start position refers beyond the stream.", ArchiveProblemType.CorruptedArchive));
		}

		// A positive start means bytes come before the archive data, so this case is flagged the
		// same way as trailing bytes.
		if (ArchiveStartOffset > 0)
			_containsTrailingGarbage = true;
	}

	/// <summary>
	/// The caller must leave the stream just after the central directory. When the values overflow,
	/// the Zip64 record and locator are written there first, which advances the position onto
	/// RecordPosition.
	/// </summary>
	public void WriteRecord(bool truncate)
	{
		// Determine whether ZIP64 needs to be used
		if (HasOverflows)
		{
			// With Zip64 disabled, an archive whose values overflow cannot be saved at all, so the
			// write fails before any bytes are written.
			if (_editor.Context.Options.Zip64Mode == LevelKind.Disabled)
				throw new ZipException("Unable to save file without the Zip64 extension (archive is too large).", ArchiveProblemType.OperationFailure);

			Zip64.WriteTo(ZipLocator);
		}

		// Checks that the record lands exactly where readers will compute it from the stored size
		// and offset.
		if (BaseStream.Position != RecordPosition)
		{
			throw new ZipException(
				"Cannot perform operation. Position within the stream is invalid.",
				ArchiveProblemType.InternalError);
		}

		// Remembered so that WriteComment can later seek straight to the comment length field.
		_eocdrOffset = RecordPosition;

		// Write EOCD
		BaseStream.WriteUInt32(Signature);
		// Both disk numbers are always zero here: a parsed archive with nonzero values is
		// rejected, and a created record leaves them at their default.
		BaseStream.WriteUInt16(_eocdrDiskNumber);
		BaseStream.WriteUInt16(_cdsDiskNumber);
		BaseStream.WriteUInt16(ShortEntriesOnDisk);
		BaseStream.WriteUInt16(ShortTotalEntries);
		BaseStream.WriteUInt32(CentralDirectorySizeField);
		BaseStream.WriteUInt32(CentralDirectoryOffsetField);
		BaseStream.WriteUInt16(_commentLength);
		if (_commentLength > 0)
			BaseStream.Write(CommentBytes, 0, _commentLength);

		// Truncating cuts off anything left after the new record, such as a longer old comment,
		// and flushes the stream.
		if (truncate)
		{
			BaseStream.SetLength(BaseStream.Position); // truncate possible trailing garbage
			BaseStream.Flush();
		}

		_modified = false;
	}

	public void ValidateVersion()
	{
		// Without a Zip64 record the default version is used. Values up to 45 pass; anything
		// higher throws UnsupportedFeature.
		ZipVersion version = _zip64Record != null ? _zip64Record.Flags : ZipVersion.Default;
		if ((ushort)version <= 45) return;

		string message;
		if (version == ZipVersion.StrongEncryption)
			message = "This file uses PKWARE's proprietary encryption algorithm.";
		else
			message = StringFormatter.Format("This file uses unsupported features introduced in ZIP format version '{0}'.", new object[] { (int)version });

		throw new ZipException(message, ArchiveProblemType.UnsupportedFeature);
	}

	// rewrites the comment of the EOCDR and optionally truncates possible trailing garbage
	public void WriteComment(bool truncate)
	{
		// the comment length is the last field before the comment itself
		BaseStream.Seek(_eocdrOffset + RecordLength - 2, SeekOrigin.Begin);

		// The record is at a fixed length except for its comment, so the seek lands on the comment
		// length field. For example, a record at 1000 puts it at 1000 + 22 - 2 = 1020. Without
		// truncate, bytes of a longer previous comment remain past the new end.
		BaseStream.WriteUInt16(_commentLength);
		if (_commentLength > 0)
			BaseStream.Write(CommentBytes, 0, _commentLength);

		if (truncate)
		{
			BaseStream.SetLength(BaseStream.Position); // truncate possible trailing garbage
			BaseStream.Flush();
		}

		_modified = false;
	}
}

namespace Rebex.IO.Compression
{
	/// <summary>
	/// Carries a ZipException together with size and time details for the archive item and the
	/// external item. A handler may change Action to one of PossibleActions, and may set NewName.
	/// </summary>
	[Serializable]
	public class ZipProblemDetectedEventArgs : EventArgs
	{
		ArchiveOperation _operation;
		ZipException _exception;
		ArchiveProblemActions _possibleActions;
		ArchiveProblemActions _action;
		long _archiveItemLength;
		long _externalItemLength;
		DateTime _archiveItemLastWriteTime;
		DateTime _externalItemLastWriteTime;
		string _newName;
		/// <summary>
		/// The characters NewName must not contain; they come from the creator and are not checked
		/// here.
		/// </summary>
		char[] _invalidNameChars;

		public ArchiveOperation Operation
		{
			get { return _operation; }
		}

		public ZipException Exception
		{
			get { return _exception; }
		}

		/// <summary>
		/// The paths and the problem type come from the wrapped exception, not from fields of their
		/// own.
		/// </summary>
		public string ArchiveItemPath
		{
			get { return _exception.ArchiveItemPath; }
		}

		public long ArchiveItemLength
		{
			get { return _archiveItemLength; }
		}

		public DateTime ArchiveItemLastWriteTime
		{
			get { return _archiveItemLastWriteTime; }
		}

		public string ExternalItemPath
		{
			get { return _exception.ExternalItemPath; }
		}

		public long ExternalItemLength
		{
			get { return _externalItemLength; }
		}

		public DateTime ExternalItemLastWriteTime
		{
			get { return _externalItemLastWriteTime; }
		}

		public ArchiveProblemType ProblemType
		{
			get { return _exception.ProblemType; }
		}

		public ArchiveProblemActions PossibleActions
		{
			get { return _possibleActions; }
		}

		public ArchiveProblemActions Action
		{
			get { return _action; }
			set
			{
				// The enum value is validated first, and then it must also be one of the actions
				// offered for this problem.
				EnumValidator.ValidateProblemAction(value, nameof(value));

				if (!IsActionPossible(value))
					throw new InvalidOperationException(StringFormatter.Format("The specified action ({0}) cannot be selected in the current state. Use the PossibleActions property or the IsActionPossible method to determine whether an action is possible.", new object[] { value }));
				_action = value;
			}
		}

		public string NewName
		{
			get { return _newName; }
			set
			{
				if (value == null) throw new ArgumentNullException(nameof(value), "Path cannot be null.");
				if (value.Length == 0)
					throw new ArgumentException("Path cannot be empty.", nameof(value));
				// Rejects a name that contains any character from the supplied invalid set; null
				// and empty names are rejected just above.
				if (value.IndexOfAny(_invalidNameChars) >= 0)
					throw new ArgumentException(StringFormatter.Format("NewName ('{0}') contains one or more invalid characters.", new object[] { value }), nameof(value));
				_newName = value;
			}
		}

		internal ZipProblemDetectedEventArgs(
			ZipException exception,
			ProblemReport args,
			ArchiveOperation operation,
			long archiveItemLength,
			DateTime archiveItemLastWriteTime,
			long externalItemLength,
			DateTime externalItemLastWriteTime,
			char[] invalidNameChars)
		{
			_operation = operation;
			_exception = exception;
			// The action starts as the one preset in the report, so a handler that does nothing
			// leaves that default in place.
			_action = (ArchiveProblemActions)args.Action;
			_invalidNameChars = invalidNameChars;

			_externalItemLength = externalItemLength;
			_newName = args.NewName;
			_archiveItemLastWriteTime = archiveItemLastWriteTime;
			_externalItemLastWriteTime = externalItemLastWriteTime;

			// Flag bit 0x200 is cleared from the offered actions, so that action can never be
			// selected through Action.
			_possibleActions = (ArchiveProblemActions)((int)args.PossibleActions & ~0x200);
			_archiveItemLength = archiveItemLength;
		}

		public bool IsActionPossible(ArchiveProblemActions action)
		{
			// Tests whether every bit of the action is offered. A combination fails if any part of
			// it is missing, and a value with no bits set always passes.
			return ((action & _possibleActions) == action);
		}
	}

	/// <summary>
	/// The overall percentage is fixed in the base class at construction, while
	/// CurrentFileProgressPercentage is recomputed on every read. After AddProcessedBytes changes
	/// the counters, Snapshot is needed to get a matching overall percentage.
	/// </summary>
	[Serializable]
	public class ZipProgressChangedEventArgs : ProgressChangedEventArgs
	{
		ArchiveOperation _operation;
		ArchiveOperationStep _step;
		string _archiveItemPath;
		string _externalItemPath;
		long _currentFileLength;
		DateTime? _currentFileLastWriteTime;

		int _filesTotal;
		int _filesProcessed;
		int _filesProcessedSuccessfully;

		long _bytesTotal;
		long _bytesProcessed;
		long _currentFileBytesProcessed;

		public ArchiveOperation Operation
		{
			get { return _operation; }
		}

		public ArchiveOperationStep OperationStep
		{
			get { return _step; }
		}

		public string ArchiveItemPath
		{
			get { return _archiveItemPath; }
		}

		public string ExternalItemPath
		{
			get { return _externalItemPath; }
		}

		public long CurrentFileBytesProcessed
		{
			get { return _currentFileBytesProcessed; }
		}

		public long CurrentFileLength
		{
			get { return _currentFileLength; }
		}

		public DateTime? CurrentFileLastWriteTime
		{
			get { return _currentFileLastWriteTime; }
		}

		public int FilesTotal
		{
			get { return _filesTotal; }
		}

		public int FilesProcessed
		{
			get { return _filesProcessed; }
		}

		public int FilesProcessedSuccessfully
		{
			get { return _filesProcessedSuccessfully; }
		}

		public long BytesTotal
		{
			get { return _bytesTotal; }
		}

		public long BytesProcessed
		{
			get { return _bytesProcessed; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		[Obsolete
			("The CurrentFileProcessedPercentage property has been deprecated and will be removed. Use CurrentFileProgressPercentage property instead.", true)]
		public int CurrentFileProcessedPercentage
		{
			get { return CurrentFileProgressPercentage; }
		}

		public int CurrentFileProgressPercentage
		{
			// Worked out from the current counters each time, so it follows AddProcessedBytes
			// without a snapshot.
			get { return GetPercentage(_operation, _step, _currentFileBytesProcessed, _currentFileLength); }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("The ProcessedPercentage property has been deprecated and will be removed. Use ProgressPercentage property instead.", true)]
		public int ProcessedPercentage
		{
			get { return ProgressPercentage; }
		}

		/// <summary>
		/// Hides the base property only to expose it again; the value is the one fixed when the
		/// object was built.
		/// </summary>
		public new int ProgressPercentage
		{
			get { return base.ProgressPercentage; }
		}

		static int GetProgress(
			ArchiveOperation operation,
			ArchiveOperationStep step,
			int filesTotal,
			int filesProcessed,
			long bytesTotal,
			long bytesProcessed)
		{
			// Progress is measured in bytes when a byte total is known, except for Append, which
			// always counts files. For example, 3 of 10 files gives 30.
			if (operation != ArchiveOperation.Append && bytesTotal > 0) return GetPercentage(operation, step, bytesProcessed, bytesTotal);

			return GetPercentage(operation, step, filesProcessed, filesTotal);
		}

		static int GetPercentage(ArchiveOperation operation, ArchiveOperationStep step, long current, long total)
		{
			// During a Save, steps after FileHeaderProcessed up to ListFileFound always report
			// 100, whatever the counts are.
			if (operation == ArchiveOperation.Save && step > ArchiveOperationStep.FileHeaderProcessed && step <= ArchiveOperationStep.ListFileFound) return 100;

			if (total <= 0)
			{
				if (step >= ArchiveOperationStep.FileHeaderProcessed && step <= ArchiveOperationStep.ListFileFound) return 0;
				if (step >= ArchiveOperationStep.HierarchyRetrieving && step <= ArchiveOperationStep.HierarchyRetrieved) return 0;

				// With no meaningful total, listing and hierarchy steps report 0. Otherwise a zero
				// total reports 100 and a negative total reports 0.
				return total >= 0 ? 100 : 0;
			}

			// Integer division truncates, and the result is clamped to 0..100. For example, 250 of
			// 1000 gives 25, and 1200 of 1000 gives 120, clamped to 100.
			var percentage = (int)((100 * current) / total);
			percentage = Math.Min(100, percentage);
			percentage = Math.Max(0, percentage);

			return percentage;
		}

		/// <summary>
		/// Adds the block to both byte counters. When asked, it returns whether the per-file
		/// percentage changed, so the caller can report progress only on a visible change.
		/// </summary>
		internal bool AddProcessedBytes(long dataBlockLength, bool checkPercentage)
		{
			_bytesProcessed += dataBlockLength;

			if (checkPercentage)
			{
				// The percentage is read before the increment. For example, with a 1000-byte file
				// at 240 bytes and a 20-byte block, it goes from 24 to 26 and true is returned.
				long percent = CurrentFileProgressPercentage;
				_currentFileBytesProcessed += dataBlockLength;
				return (percent != CurrentFileProgressPercentage);
			}

			_currentFileBytesProcessed += dataBlockLength;
			return false;
		}

		internal ZipProgressChangedEventArgs(
			ArchiveOperation operation,
			ArchiveOperationStep step,
			string archiveItemPath,
			string externalItemPath,
			long currentFileLength,
			DateTime? currentFileLastWriteTime,
			long currentFileBytesProcessed,
			int filesTotal,
			int filesProcessed,
			int filesProcessedSuccessfully,
			long bytesTotal,
			long bytesProcessed)
			: base(GetProgress(operation, step, filesTotal, filesProcessed, bytesTotal, bytesProcessed), null)
		{
			_operation = operation;

			// file / data block
			_step = step;

			_archiveItemPath = archiveItemPath;
			_externalItemPath = externalItemPath;
			_currentFileLength = currentFileLength;
			_currentFileLastWriteTime = currentFileLastWriteTime;
			_currentFileBytesProcessed = currentFileBytesProcessed;

			// whole operation
			_filesTotal = filesTotal;
			_filesProcessed = filesProcessed;
			_filesProcessedSuccessfully = filesProcessedSuccessfully;

			_bytesTotal = bytesTotal;
			_bytesProcessed = bytesProcessed;

			// DateTime.MinValue is treated as "no time" and exposed as null.
			if (_currentFileLastWriteTime.HasValue && _currentFileLastWriteTime == DateTime.MinValue)
				_currentFileLastWriteTime = null;

			if (archiveItemPath == null) return;

			// An empty path or "." becomes a lone directory separator.
			if (archiveItemPath.Length == 0 || archiveItemPath == ".")
			{
				_archiveItemPath = ArgumentValidator.DirectorySeparator.ToString();
			}
			else
			{
				// Leading "./" or ".\" pairs are removed repeatedly. A path made only of them,
				// such as "./", ends up empty and then becomes a lone separator below.
				while ((archiveItemPath.StartsWith("./", StringComparison.Ordinal)) || (archiveItemPath.StartsWith(@".\", StringComparison.Ordinal)))
				{
					archiveItemPath = archiveItemPath.Remove(0, 2);
					_archiveItemPath = archiveItemPath;
				}

				// A path that already starts with either slash is kept as it is; any other path
				// gets a separator in front, so "./docs/a.txt" becomes the separator followed by
				// "docs/a.txt".
				if (archiveItemPath.Length > 0 && archiveItemPath[0] == '/') return;
				if (archiveItemPath.Length > 0 && archiveItemPath[0] == '\\') return;

				_archiveItemPath = ArgumentValidator.DirectorySeparator.ToString() + archiveItemPath;
			}
		}

		/// <summary>
		/// Copies every field unchanged, including the already normalized path, and differs only in
		/// the percentage passed to the base class.
		/// </summary>
		ZipProgressChangedEventArgs(ZipProgressChangedEventArgs args, int progressPercentage)
			: base(progressPercentage, null)
		{
			_operation = args._operation;

			// file / data block
			_step = args._step;
			_archiveItemPath = args._archiveItemPath;
			_externalItemPath = args._externalItemPath;
			_currentFileLength = args._currentFileLength;
			_currentFileLastWriteTime = args._currentFileLastWriteTime;
			_currentFileBytesProcessed = args._currentFileBytesProcessed;

			// whole operation
			_filesTotal = args._filesTotal;
			_filesProcessed = args._filesProcessed;
			_filesProcessedSuccessfully = args._filesProcessedSuccessfully;

			_bytesTotal = args._bytesTotal;
			_bytesProcessed = args._bytesProcessed;
		}

		internal ZipProgressChangedEventArgs Snapshot()
		{
			// Recomputes the overall percentage from the current counters, which AddProcessedBytes
			// may have moved since construction.
			return new ZipProgressChangedEventArgs(this, GetProgress(_operation, _step, _filesTotal, _filesProcessed, _bytesTotal, _bytesProcessed));
		}

		internal static ZipProgressChangedEventArgs CreateFileDataBlockProgress(
			ArchiveOperation operation,
			string archiveItemPath,
			string externalItemPath,
			long currentFileLength,
			DateTime? currentFileLastWriteTime)
		{
			// A data-block progress object for one file starts with zero bytes processed.
			return CreateProgress(operation, ArchiveOperationStep.FileDataBlockProcessed,
				archiveItemPath, externalItemPath, currentFileLength, currentFileLastWriteTime, 0);
		}

		internal static ZipProgressChangedEventArgs CreateProgress(
			ArchiveOperation operation,
			ArchiveOperationStep operationStep,
			string archiveItemPath,
			string externalItemPath,
			long currentFileLength,
			DateTime? currentFileLastWriteTime,
			long currentFileBytesProcessed)
		{
			// Models a single-file operation: one file in total, counted as processed when it was
			// processed or skipped, and as successful only when processed. The byte totals mirror
			// that file's length and progress.
			var fileCompleted = (operationStep == ArchiveOperationStep.FileProcessed || operationStep == ArchiveOperationStep.FileSkipped);
			var succeeded = (operationStep == ArchiveOperationStep.FileProcessed);
			return new ZipProgressChangedEventArgs(
				operation, operationStep,
				archiveItemPath, externalItemPath, currentFileLength, currentFileLastWriteTime, currentFileBytesProcessed,
				1, fileCompleted ? 1 : 0, succeeded ? 1 : 0, currentFileLength, currentFileBytesProcessed);
		}
	}
}
