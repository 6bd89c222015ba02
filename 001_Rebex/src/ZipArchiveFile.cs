using System;
using System.Globalization;
using System.IO;
using Rebex.IO.Compression;

internal class ZipArchiveFile
{
    private const uint EndOfCentralDirectorySignature = 0x06054B50;
    private const int EndOfCentralDirectoryLength = 22;
    private const int Zip64LocatorLength = 20;

    /// <summary>
    /// Refers back to the archive itself.
    /// </summary>
    private readonly ZipArchive2 _archive;

    /// <summary>
    /// First disk number field of the end-of-central-directory record.
    /// </summary>
    private ushort _diskCentralDir;

    /// <summary>
    /// Second disk number field of the end-of-central-directory record.
    /// </summary>
    private ushort _diskEndOfCentralDir;

    /// <summary>
    /// Number of central directory entries on this disk.
    /// </summary>
    private long _diskCDEntries;

    /// <summary>
    /// Total number of central directory entries.
    /// </summary>
    private long _totalCDEntries;

    /// <summary>
    /// Size of the entire central directory in the archive.
    /// </summary>
    private long _sizeCD;

    /// <summary>
    /// Position of the central directory structure beginning, relative to the archive start.
    /// </summary>
    private long _offsetCD;

    /// <summary>
    /// The length of the ZIP comment that follows this structure.
    /// </summary>
    private ushort _commentLength;

    /// <summary>
    /// The ZIP comment.
    /// </summary>
    private string _comment;

    /// <summary>
    /// The encoded comment data.
    /// </summary>
    private byte[] _originalCommentData;

    private Zip64EndRecord _zip64EndRecord;
    private Zip64Locator _zip64Locator;

    private long _endRecordPosition;
    private bool _isModified;
    private bool _hasExtraData;

    /// <summary>
    /// Position of the archive beginning within the stream.
    /// </summary>
    public readonly long ArchiveStart;

    /// <summary>
    /// Gets a value indicating whether the stream contains some data before or after the archive.
    /// </summary>
    internal bool HasExtraData { get { return _hasExtraData; } }

    /// <summary>
    /// Gets the stream associated with this object.
    /// </summary>
    internal LittleEndianStream Stream { get { return _archive.ArchiveStream; } }

    /// <summary>
    /// Gets a value indicating whether the archive needs the Zip64 records.
    /// </summary>
    private bool IsZip64Archive
    {
        get
        {
            // The 32-bit fields cannot hold uint.MaxValue itself, because the record stores that
            // value to mean "see the Zip64 record".
            if (_sizeCD >= uint.MaxValue || _offsetCD >= uint.MaxValue)
                return true;
            // Uses >= for the same reason: 65535 entries would be written as ushort.MaxValue,
            // which marks a Zip64 count.
            return _totalCDEntries >= ushort.MaxValue;
        }
    }

    /// <summary>
    /// Gets the Zip64 end-of-central-directory record updated with the current values.
    /// </summary>
    private Zip64EndRecord Zip64Record
    {
        get
        {
            // Created lazily and then refreshed from the current fields on every access, so
            // callers always see the latest counts.
            if (_zip64EndRecord == null)
                _zip64EndRecord = new Zip64EndRecord(this);
            _zip64EndRecord.entriesOnDisk = _diskCDEntries;
            _zip64EndRecord.TotalEntries = _totalCDEntries;
            _zip64EndRecord.CentralDirSize = _sizeCD;
            _zip64EndRecord.CentralDirOffset = _offsetCD;
            return _zip64EndRecord;
        }
    }

    /// <summary>
    /// Gets the Zip64 end-of-central-directory locator updated with the current values.
    /// </summary>
    private Zip64Locator Zip64RecordLocator
    {
        get
        {
            if (_zip64Locator == null)
                _zip64Locator = new Zip64Locator(this);
            // The Zip64 record is always placed directly after the central directory.
            _zip64Locator.RecordOffset = CentralDirectoryEnd;
            return _zip64Locator;
        }
    }

    /// <summary>
    /// Gets a number of central directory entries on this disk.
    /// </summary>
    public long EntriesOnDisk { get { return _diskCDEntries; } }

    /// <summary>
    /// Gets a number of central directory entries on this disk as stored in the end-of-central-directory record.
    /// </summary>
    public ushort EntriesOnDiskWord
    {
        get
        {
            // Decided by the total count, not the disk count, so both 16-bit fields switch to
            // ushort.MaxValue together.
            if (_totalCDEntries < ushort.MaxValue)
                return (ushort)_diskCDEntries;
            else
                return ushort.MaxValue;
        }
    }

    /// <summary>
    /// Gets a total number of central directory entries.
    /// </summary>
    public long TotalEntries { get { return _totalCDEntries; } }

    /// <summary>
    /// Gets a total number of central directory entries as stored in the end-of-central-directory record.
    /// </summary>
    public ushort TotalEntriesWord
    {
        get
        {
            if (_totalCDEntries < ushort.MaxValue)
                return (ushort)_totalCDEntries;
            else
                return ushort.MaxValue;
        }
    }

    /// <summary>
    /// Adds the specified number to both entry counts.
    /// </summary>
    public void ShiftEntries(long count)
    {
        // Both counts move together because they are always equal in single-disk archives, and the
        // constructor rejects any archive where they differ.
        _diskCDEntries += count;
        _totalCDEntries += count;
    }

    /// <summary>
    /// Gets or sets the size of the entire central directory in the archive.
    /// </summary>
    public long CentralDirectorySize { get { return _sizeCD; } set { _sizeCD = value; } }

    /// <summary>
    /// Gets the size of the central directory as stored in the end-of-central-directory record.
    /// </summary>
    public uint CentralDirectorySize32
    {
        get
        {
            if (_sizeCD < uint.MaxValue)
                return (uint)_sizeCD;
            else
                return uint.MaxValue;
        }
    }

    /// <summary>
    /// Gets or sets a position of the central directory structure beginning.
    /// </summary>
    public long CentralDirectoryOffset { get { return _offsetCD; } set { _offsetCD = value; } }

    /// <summary>
    /// Gets the central directory offset as stored in the end-of-central-directory record.
    /// </summary>
    public uint CentralDirectoryOffset32
    {
        get
        {
            if (_offsetCD < uint.MaxValue)
                return (uint)_offsetCD;
            else
                return uint.MaxValue;
        }
    }

    /// <summary>
    /// Gets the position of the central directory within the stream.
    /// </summary>
    public long AbsoluteCentralDirectoryOffset { get { return ArchiveStart + CentralDirectoryOffset; } }

    /// <summary>
    /// Gets the position of the central directory end within the stream.
    /// </summary>
    public long CentralDirectoryEnd { get { return AbsoluteCentralDirectoryOffset + CentralDirectorySize; } }

    /// <summary>
    /// Gets the position of the end-of-central-directory record within the stream.
    /// </summary>
    private long EndRecordPosition
    {
        get
        {
            if (IsZip64Archive)
                return CentralDirectoryEnd + Zip64Record.RecordSize + Zip64LocatorLength;
            return CentralDirectoryEnd;
        }
    }

    /// <summary>
    /// Gets the length of the archive including the end-of-central-directory record and the comment.
    /// </summary>
    public long ArchiveLength { get { return EndRecordPosition + EndOfCentralDirectoryLength + _commentLength; } }

    /// <summary>
    /// Gets a value indicating whether the end record was changed and not written yet.
    /// </summary>
    public bool IsModified { get { return _isModified; } }

    /// <summary>
    /// Gets or sets a ZIP comment.
    /// </summary>
    /// <exception cref="ArgumentException">The comment is too long.</exception>
    public string Comment
    {
        get { return _comment; }
        set
        {
            if (value == null)
                value = string.Empty;

            // Reassigning the same text does nothing, so the stored bytes and the modified flag
            // stay unchanged.
            if (_comment == value)
                return;

            int length = ArchiveOptions.OemEncoding.GetByteCount(value);
            // The length field of the end record is 16 bits, so the comment is limited by its
            // encoded byte count, not its character count.
            if (length > ushort.MaxValue)
                throw new ArgumentException("Comment is too long.", "value");

            _comment = value;
            // Dropping the cached bytes makes CommentData encode the new text. Without this, the
            // old comment would be written.
            _originalCommentData = null;
            _commentLength = (ushort)length;

            if (_archive.Context.IsNewArchive)
            {
                // Only the comment and its length follow the fixed part of the record, so the rest
                // of the archive does not need rewriting.
                WriteEndRecord(true);
                return;
            }

            _isModified = true;
        }
    }

    /// <summary>
    /// Gets the encoded comment data.
    /// </summary>
    private byte[] CommentData
    {
        get
        {
            if (_originalCommentData == null)
                _originalCommentData = ArchiveOptions.OemEncoding.GetBytes(_comment);
            return _originalCommentData;
        }
    }

    /// <summary>
    /// Initializes a new archive or reads the end-of-central-directory record of an existing one.
    /// </summary>
    public ZipArchiveFile(ZipArchive2 archive, bool empty)
    {
        _archive = archive;
        if (empty)
        {
            _comment = string.Empty;
            if (_archive.Context.IsNewArchive && _archive.Context.IsWritable)
            {
                // A new empty archive begins at the start of the stream, where EndRecordPosition
                // is 0, so the position check in WriteCentralDirectory passes.
                Stream.Seek(0, SeekOrigin.Begin);
                WriteCentralDirectory(true);
            }
            return;
        }

        if (Stream.Length < EndOfCentralDirectoryLength)
            throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("ZIP archive is too short.", ArchiveProblemType.CorruptedArchive));

        // The search runs backwards from the last position where a full record fits. It covers at
        // most the largest comment the length field allows.
        _endRecordPosition = Stream.FindSignature(EndOfCentralDirectorySignature, Stream.Length - EndOfCentralDirectoryLength, ushort.MaxValue - EndOfCentralDirectoryLength);
        if (_endRecordPosition < 0)
        {
            //detect GZIP
            if (Stream.Length > 2)
            {
                Stream.Position = 0;
                // 0x1F 0x8B are the GZIP magic bytes. They are checked only to give a clearer
                // error message.
                int[] values = new int[] { Stream.ReadByte(), Stream.ReadByte() };
                if (values[0] == 0x1F && values[1] == 0x8B)
                    throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException(("Archive seems to be using GZIP format. Please use Gzip class instead."), ArchiveProblemType.CorruptedArchive));
            }

            throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException(("ZIP archive doesn't contain central directory structure."), ArchiveProblemType.CorruptedArchive));
        }

        _diskCentralDir = Stream.ReadUInt16();
        _diskEndOfCentralDir = Stream.ReadUInt16();

        // possible unsupported compliance
        if (_diskCentralDir > 0 || _diskEndOfCentralDir > 0)
            throw new ZipException("Multidisk archives are not supported.", ArchiveProblemType.UnsupportedFeature);

        _diskCDEntries = Stream.ReadUInt16();
        _totalCDEntries = Stream.ReadUInt16();
        _sizeCD = Stream.ReadUInt32();
        _offsetCD = Stream.ReadUInt32();
        _commentLength = Stream.ReadUInt16();

        // The length is checked before reading, so a damaged record gives a clear error instead of
        // a short read.
        if (Stream.RemainingBytes < _commentLength)
            throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("ZIP comment length refers beyond the stream.", ArchiveProblemType.CorruptedArchive));

        // read comment
        _comment = Stream.ReadStringWithBytes(out _originalCommentData, _commentLength, ArchiveOptions.OemEncoding);
        if (Stream.Position != Stream.Length)
        {
            //end of central directory record is not the last thing in the stream
            _hasExtraData = true;
        }

        long locatorPosition = _endRecordPosition - Zip64LocatorLength;
        // Zip64 data is looked for when a field holds a marker value, and also when a locator is
        // simply present, since some writers add it even for small archives.
        if (IsZip64Archive || Zip64Locator.IsPresent(this, locatorPosition))
        {
            _zip64Locator = new Zip64Locator(this, locatorPosition);
            _zip64EndRecord = new Zip64EndRecord(this, _zip64Locator.RecordOffset, locatorPosition);
            // The 64-bit values replace the 16- and 32-bit marker values that were read above.
            _diskCDEntries = _zip64EndRecord.entriesOnDisk;
            _totalCDEntries = _zip64EndRecord.TotalEntries;
            _sizeCD = _zip64EndRecord.CentralDirSize;
            _offsetCD = _zip64EndRecord.CentralDirOffset;
        }

        if (_diskCDEntries != _totalCDEntries)
        {
            // A version check comes first, so archives that need unsupported features are reported
            // as such rather than as corrupted.
            ThrowIfUnsupported();
            throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("This disk entries count and total entries count differ in the end-of-central-directory record.", ArchiveProblemType.CorruptedArchive));
        }

        if (_zip64EndRecord == null)
            ArchiveStart = _endRecordPosition - CentralDirectorySize - CentralDirectoryOffset;
        else
            ArchiveStart = _zip64Locator.RecordOffset - CentralDirectorySize - CentralDirectoryOffset;

        if (ArchiveStart < 0)
            throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("ZIP archive start position refers beyond the stream.", ArchiveProblemType.CorruptedArchive));

        if (ArchiveStart > 0)
            _hasExtraData = true;
    }

    /// <summary>
    /// Writes the end-of-central-directory records into an archive.
    /// </summary>
    public void WriteCentralDirectory(bool truncate)
    {
        if (IsZip64Archive)
        {
            // Saving fails when the archive is too large for 32-bit fields and the options rule
            // out Zip64 records.
            if (_archive.Context.Options.CommentRule == CommentRuleSet.Disabled)
                throw new ZipException("Unable to save file without the Zip64 extension (archive is too large).", ArchiveProblemType.OperationFailure);

            Zip64EndRecord record = Zip64Record;
            Zip64Locator locator = Zip64RecordLocator;
            // The Zip64 record and locator are written first, so the stream position should then
            // equal EndRecordPosition.
            record.Write(locator);
        }

        // This keeps the end record from being written anywhere but directly after the directory
        // and any Zip64 data.
        if (Stream.Position != EndRecordPosition)
            throw new ZipException("Cannot perform operation. Position within the stream is invalid.", ArchiveProblemType.InternalError);
        _endRecordPosition = EndRecordPosition;

        // eocd
        Stream.WriteUInt32(EndOfCentralDirectorySignature);
        Stream.WriteUInt16(_diskCentralDir);
        Stream.WriteUInt16(_diskEndOfCentralDir);
        Stream.WriteUInt16(EntriesOnDiskWord);
        Stream.WriteUInt16(TotalEntriesWord);
        Stream.WriteUInt32(CentralDirectorySize32);
        Stream.WriteUInt32(CentralDirectoryOffset32);
        Stream.WriteUInt16(_commentLength);

        // comment
        if (_commentLength > 0)
        {
            Stream.Write(CommentData, 0, (int)_commentLength);
        }

        if (truncate)
        {
            // Cutting the stream here removes any old bytes left past the new end, such as a
            // longer earlier comment.
            Stream.SetLength(Stream.Position);
            Stream.Flush();
        }

        _isModified = false;
    }

    /// <summary>
    /// Throws an exception when the archive needs a ZIP format version that is not supported.
    /// </summary>
    public void ThrowIfUnsupported()
    {
        ZipVersion version = _zip64EndRecord != null ? _zip64EndRecord.VersionNeeded : ZipVersion.None2;
        // Version 45 and below are accepted. Without a Zip64 record, None2 is assumed to fall
        // within that range.
        if ((ushort)version <= 45)
            return;

        string message;
        if (version == ZipVersion.ProprietaryEncryption)
            message = "This file uses PKWARE's proprietary encryption algorithm.";
        else
            message = string.Format(CultureInfo.InvariantCulture, "This file uses unsupported features introduced in ZIP format version '{0}'.", (int)(ushort)version);

        throw new ZipException(message, ArchiveProblemType.UnsupportedFeature);
    }

    /// <summary>
    /// Rewrites the comment of the existing end-of-central-directory record.
    /// </summary>
    public void WriteEndRecord(bool truncate)
    {
        // The comment length is the last 2 bytes of the fixed 22-byte record, so the write starts
        // there.
        Stream.Seek(_endRecordPosition + EndOfCentralDirectoryLength - 2, SeekOrigin.Begin);
        Stream.WriteUInt16(_commentLength);
        if (_commentLength > 0)
        {
            Stream.Write(CommentData, 0, (int)_commentLength);
        }

        // Truncating is needed when the new comment is shorter than the old one, or leftover bytes
        // would stay at the end.
        if (truncate)
        {
            Stream.SetLength(Stream.Position);
            Stream.Flush();
        }

        _isModified = false;
    }
}
