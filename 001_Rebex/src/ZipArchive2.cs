using System.IO;
using Rebex;
using Rebex.IO.Compression;

/// <summary>
/// Wraps a ZipArchive context. The constructor reads the archive info and, for an existing archive,
/// every central-directory entry into Items. Later add, copy, delete and move calls change Items
/// and then commit through Items.CommitArchive with the caller's update kind.
/// </summary>
internal class ZipArchive2
{
/// <summary>
/// Moves to Active in ApplyOperation, which raises progress events once per transition, and to
/// Changed when a delete or rename alters stored entries.
/// </summary>
private ItemState state;
public readonly ZipArchive Context;
public ZipArchiveFile Info;
public ZipShrinkSession Items;
public LittleEndianStream ArchiveStream => Context.EntryStream;
public ItemState State => state;
public ZipArchive2(ZipArchive context,bool createNew)
{
Context = context;
Items = new ZipShrinkSession(this);
Info = new ZipArchiveFile(this,createNew);
// When the archive info reports extra data, the context must be writable before anything else
// happens.
if(Info.HasExtraData==true)
{
Context.EnsureWritable();
}
// Only an existing archive has a central directory to read; a new archive starts with no items.
if(createNew==false)
{
int count=0;
long directoryEnd=Info.CentralDirectoryEnd;
ArchiveStream.Seek(offset:Info.AbsoluteCentralDirectoryOffset,origin:SeekOrigin.Begin);
// Reading stops once fewer than 46 bytes remain before the directory end, or when a record lacks
// the expected signature. Trailing bytes therefore end the loop instead of failing it.
while(ArchiveStream.Position+46<Info.CentralDirectoryEnd)
{
if(33639248!=ArchiveStream.ReadUInt32())
{
break;
}
// Each entry is parsed from the stream just after its signature and handed to Items.ResolveItem.
ZipEntry entry=new ZipEntry(this,directoryEnd);
Items.ResolveItem(entry);
count++;
Context.LogFormat(LogLevel.Debug," - item read: [{0}] {1}",new object[]{entry.ItemType,entry.Path});
Context.LogFormat(LogLevel.Verbose," * {0}",new object[]{new LazyString(entry.ToDebugString)});
if(entry.Extras!=null && entry.Extras.TotalLength>0)
{
Context.LogBytes(LogLevel.Verbose," * extra fields:",entry.Extras.ToBytes(),0,entry.Extras.TotalLength);
}
else
{
Context.Log(LogLevel.Verbose," * no extra fields.");
}
}
Context.LogFormat(LogLevel.Info,"{0} items read in total.",new object[]{count});
// Info.ThrowIfUnsupported runs before the corruption exception is thrown, so an unsupported
// feature can be reported instead of a count mismatch.
if(count!=Info.TotalEntries)
{
Info.ThrowIfUnsupported();
throw new ZipException(("Invalid or corrupted ZIP archive."),(new ZipException(("Number of files within the ZIP archive doesn't correspond to the value specified in the ZIP archive header."),(ArchiveProblemType.CorruptedArchive))));
}
}
// For a read-only context, CheckArchiveStart inspects the stream start when the first item does
// not begin at offset 0. For an empty archive, the central directory offset is used instead.
if(Context.IsWritable==false)
{
if(createNew==false)
{
if(Info.TotalEntries==0)
{
if(Info.AbsoluteCentralDirectoryOffset!=0)
CheckArchiveStart();
}
else
{
if(Items[0].LocalHeaderOffset!=0)
CheckArchiveStart();
}
}
}
// Offsets are updated only after all entries are known.
Items.UpdateOffsets();
}
/// <summary>
/// Requires write access when a non-empty stream does not begin with the expected header signature.
/// An empty stream returns without any read.
/// </summary>
private void CheckArchiveStart()
{
long length=ArchiveStream.Length;
if(length==0)
{
return;
}
ArchiveStream.Seek(offset:0,origin:SeekOrigin.Begin);
if(67324752!=ArchiveStream.ReadUInt32())
{
Context.EnsureWritable();
}
}
public ZipEntry AddEntry(string path,ItemTimestamps timestamps) => ZipEntry.CreateDirectoryItem(this,path,timestamps);
/// <summary>
/// Creates a virtual directory entry, registers it and commits it at once, unlike AddEntry, which
/// only creates the entry.
/// </summary>
public ZipItem AddItem(string path,ItemTimestamps timestamps,ZipUpdateKind kind)
{
var entry=ZipEntry.CreateVirtualDirectory(this,path,timestamps);
var item=Items.ResolveItem(entry);
Items.CommitArchive(kind);
return item;
}
public ZipEntry CreateEntry(string path,Zip64Mode zip64Mode,ItemTimestamps timestamps,CompressionMethod method,EntryFlags flags,ZipVersion version,System.IO.FileAttributes attributes)
{
// For a new archive, the Add operation is applied with Append before the entry is made, so
// progress events start first.
if(Context.IsNewArchive==true)
{
ApplyOperation(ArchiveOperation.Add,ZipUpdateKind.Append);
}
return ZipEntry.CreateVirtualFile(this,path,zip64Mode,method,timestamps,flags,version,attributes);
}
/// <summary>
/// Finishes an entry whose data has been written. The data descriptor is written first, then the
/// header is rewritten, and only then is the entry registered and committed. The writer is released
/// last, using the central directory offset as it stands after the commit.
/// </summary>
public ZipItem CopyItem(ZipEntry entry,ZipUpdateKind kind)
{
var writer=entry.DataWriter;
writer.WriteDataDescriptor();
entry.DataWriter.SeekAndWriteHeader();
var item = Items.ResolveItem(entry);
Items.CommitArchive(kind);
entry.ReleaseDataWriter(Info.AbsoluteCentralDirectoryOffset);
return item;
}
public void DeleteItem(ZipEntry entry,ZipUpdateKind kind)
{
if(entry.IsDeleted==true)
{
throw new ZipException(("Cannot perform operation. Item is already deleted."),(ArchiveProblemType.InternalError));
}
var itemType=entry.ItemType;
// A directory can be deleted only when its folder node has no children, and this is checked before
// anything is removed.
if(itemType==ArchiveItemType.Directory)
{
var childCount=((ZipItemTree.ZipFolderNode)entry.Handler).ChildCount;
if(childCount>0)
{
throw new ZipException((StringFormatter.Format(("Directory ('{0}') is not empty."),new object[]{entry.NativePath})),(ArchiveProblemType.CannotDeleteNotEmptyDirectory),(entry.NativePath),(null));
}
}
// The root is never removed; the call returns with no commit.
if(entry.IsRoot==true)
{
return;
}
// The parent is captured before RemoveEntry so its child count can be checked afterwards.
var parent=entry.Handler.Parent;
if(Items.RemoveEntry(entry)==true)
state=ItemState.Changed;
// When the last child goes, a non-root parent without an entry of its own gets one, so the
// directory stays in the archive.
if(parent.ChildCount==0 && parent.Item.IsRootDirectory==false && parent.Item.FileHeader.Exists==false)
{
parent.Item.FileHeader.MakeVirtualDirectory();
}
Items.CommitArchive(kind);
}
public void MoveItem(ZipItem item,string newPath)
{
if(item.IsDeleted==true)
{
throw new ZipException(("Cannot perform move or rename operation. Item is already deleted."),(ArchiveProblemType.InternalError));
}
if(item.IsRootDirectory==true)
{
throw new ZipException(("Cannot perform move or rename operation. Item is a root directory."),(ArchiveProblemType.InternalError));
}
// A target path already held by the same item is allowed, so renaming an item to its own path does
// not throw.
var existing=Items.GetItemByPath(newPath);
if(existing!=null && Items.GetItemByPath(newPath)!=item)
{
throw new ZipException(("Cannot move or rename an item because another item with the same new name already exists."),(ArchiveProblemType.FileExists));
}
// Checks the new full path of the item and every descendant before any change, so a name that is
// too long fails with nothing renamed.
CheckPathLength(item.FileHeader,item.FileHeader.SafeName,newPath);
var entry=item.FileHeader;
var parent=entry.Handler.Parent;
// The entry leaves the path map during the rename and is added back under its new path.
Items.RemoveFromMap(entry);
if(RenamePaths(entry,entry.SafeName,newPath))
{
state=ItemState.Changed;
}
Items.AddToMap(entry);
// An emptied parent without its own header becomes a virtual directory, as in DeleteItem, though
// here the root is not excluded.
if(parent.ChildCount==0 && parent.Item.FileHeader.Exists==false)
{
parent.Item.FileHeader.MakeVirtualDirectory();
}
// Only a new archive is committed by this call.
if(Context.IsNewArchive==true)
Items.CommitArchive(ZipUpdateKind.Full);
}
/// <summary>
/// Each path is newPrefix plus whatever follows oldPrefix in the entry's name. For example,
/// oldPrefix "a/", newPrefix "bb/" and child "a/x.txt" give "bb/x.txt". A path over 65535 bytes in
/// the entry's name encoding throws.
/// </summary>
void CheckPathLength(ZipEntry entry,string oldPrefix,string newPrefix)
{
var path = newPrefix;
if(oldPrefix.Length<entry.SafeName.Length)
{
path = string.Concat(path,(entry.SafeName.Substring((oldPrefix.Length))));
}
if(entry.NameEncoding.GetByteCount(path)>65535)
{
throw ArgumentFormatter.CreateException(("New path is too long ('{0}')."),new object[]{path});
}
var folder=entry.Handler as ZipItemTree.ZipFolderNode;
if(folder==null)
{
return;
}
for(int i=0;i<folder.ChildCount;i++)
{
CheckPathLength(folder[i].Item.FileHeader,oldPrefix,newPrefix);
}
}
/// <summary>
/// Recursively sets each path to newPrefix plus the part after oldPrefix. Returns true if any
/// existing entry's name length now differs from the length already written, which means its header
/// must be rewritten.
/// </summary>
private bool RenamePaths(ZipEntry entry,string oldPrefix,string newPrefix)
{
bool changed = false;
ushort writtenNameLength;
// For existing entries, the name length already written is captured so a changed length can be
// reported, which requires rewriting the header.
if(entry.Exists==true)
{
writtenNameLength=entry.DataWriter.FileNameLengthValue;
}
else
{
writtenNameLength=0;
}
if(entry.SafeName.Length!=oldPrefix.Length)
{
entry.Path=newPrefix+entry.SafeName.Substring((oldPrefix.Length));
}
else
{
entry.Path=newPrefix;
}
if(entry.Exists==true && writtenNameLength!=entry.NameLength)
{
changed=true;
}
if(entry.Handler is ZipItemTree.ZipFolderNode folder)
{
for(int i=0;i<folder.ChildCount;i++)
{
if(RenamePaths(folder[i].Item.FileHeader,oldPrefix,newPrefix))
{
changed=true;
}
}
}
return changed;
}
/// <summary>
/// Progress events are raised only when state is not already Active, but the commit happens on
/// every call.
/// </summary>
public void ApplyOperation(ArchiveOperation operation,ZipUpdateKind kind)
{
if(state!=ItemState.Active)
{
state=ItemState.Active;
Items.RaiseProgressEvents(operation);
}
Items.CommitArchive(kind);
}
/// <summary>
/// Changed items trigger a full commit. If only archive-level info changed, just the end record is
/// rewritten.
/// </summary>
public void Save()
{
if(Context.IsNewArchive==true)
{
throw new ZipException(("Cannot perform operation. ZIP archive should already be saved."),(ArchiveProblemType.InternalError));
}
if(Items.Modified==true)
{
Items.CommitArchive(ZipUpdateKind.Full);
return;
}
if(Info.IsModified==true)
Info.WriteEndRecord(true);
}
/// <summary>
/// Clears Items and Info, so later calls that use them find null.
/// </summary>
public void Release()
{
Items = null;
Info = null;
}
}
/// <summary>
/// Holds the ZIP64 end record. One constructor builds it from current archive values and the other
/// parses it from the stream. Write emits it at the locator's offset and then writes the locator.
/// </summary>
internal class Zip64EndRecord
{
private readonly ZipArchiveFile file;
/// <summary>
/// The full byte length of the record. The stored size field excludes the leading 12 bytes, so the
/// fixed 56-byte record stores 44.
/// </summary>
public readonly long RecordSize;
private long recordSizeField;
private ZipVersion versionMadeBy;
private HostSystemCode hostSystem;
public ZipVersion VersionNeeded;
private uint diskNumber;
private uint directoryDisk;
public long entriesOnDisk;
public long TotalEntries;
public long CentralDirSize;
public long CentralDirOffset;
private byte[] extensibleData;
public Zip64EndRecord(ZipArchiveFile source)
{
file=source;
RecordSize=56;
recordSizeField=44;
versionMadeBy=ZipVersion.Zip64;
VersionNeeded=ZipVersion.Zip64;
entriesOnDisk=source.EntriesOnDisk;
TotalEntries=source.TotalEntries;
CentralDirSize=source.CentralDirectorySize;
CentralDirOffset=source.CentralDirectoryOffset;
extensibleData = new byte[0];
}
public Zip64EndRecord(ZipArchiveFile source,long offset,long end)
{
file=source;
file.Stream.Seek(offset, SeekOrigin.Begin);
var start=offset;
// The fixed record needs 56 bytes, so it cannot start later than end minus 56.
var lastStart=end - 56;
if(offset>lastStart)
{
throw new ZipException(("Invalid or corrupted ZIP archive."),(new ZipException(("Offset in ZIP64 end-of-central-directory record refers to illegal position."),(ArchiveProblemType.CorruptedArchive))));
}
// If the signature is not at the given offset, FindSignature searches from lastStart across the
// span back to offset. A negative result is an error.
if(101075792 != file.Stream.ReadUInt32())
{
start = file.Stream.FindSignature(101075792u, lastStart, lastStart - offset);
if(start < 0L)
{
throw new ZipException(("Invalid or corrupted ZIP archive."),(new ZipException(("ZIP archive doesn't contain ZIP64 end-of-central-directory record."),(ArchiveProblemType.CorruptedArchive))));
}
}
recordSizeField = file.Stream.ReadInt64();
if(recordSizeField<44)
{
throw new ZipException(("Invalid or corrupted ZIP archive."),(new ZipException(("Size in ZIP64 end-of-central-directory record is invalid."),(ArchiveProblemType.CorruptedArchive))));
}
versionMadeBy = (ZipVersion)file.Stream.ReadByte();
hostSystem = (HostSystemCode)file.Stream.ReadByte();
VersionNeeded = (ZipVersion)file.Stream.ReadUInt16();
diskNumber = file.Stream.ReadUInt32();
directoryDisk = file.Stream.ReadUInt32();
entriesOnDisk = file.Stream.ReadInt64();
TotalEntries = file.Stream.ReadInt64();
CentralDirSize = file.Stream.ReadInt64();
CentralDirOffset = file.Stream.ReadInt64();
// Example: start 1000, stored size 60, end 1100. recordEnd is 1060, and since 1072 is still below
// 1100 it becomes 1072. RecordSize is then 72, so 16 extensible bytes are read and the size field
// becomes 60.
var recordEnd=start + recordSizeField;
if(recordEnd>end)
{
throw new ZipException(("Invalid or corrupted ZIP archive."),(new ZipException(("Size in ZIP64 end-of-central-directory record refers beyond the valid position range."),(ArchiveProblemType.CorruptedArchive))));
}
// A record ending exactly at end, or 12 bytes short of it, is treated as the fixed 56-byte form
// with no extensible data.
if(recordEnd==end || recordEnd + 12==end)
{
extensibleData = new byte[0];
RecordSize = 56;
return;
}
if(recordEnd + 12<end)
{
recordEnd+=12;
}
RecordSize = recordEnd - start;
// Extensible data over 8388608 bytes (8 MiB) is rejected as unsupported.
if(RecordSize - 56>8388608)
{
throw new ZipException(("ZIP64 end-of-central-directory record is too long."),(ArchiveProblemType.UnsupportedFeature));
}
recordSizeField = RecordSize - 12;
extensibleData = new byte[RecordSize - 56];
file.Stream.Read(extensibleData, 0, extensibleData.Length);
}
public void Write(Zip64Locator locator)
{
// The stream must already be at the locator's RecordOffset, so the locator points at this record.
var position=file.Stream.Position;
var expected=locator.RecordOffset;
if(position!=expected)
{
throw new ZipException(("Cannot perform operation. Position within the stream is invalid."),(ArchiveProblemType.InternalError));
}
file.Stream.WriteUInt32(101075792u);
file.Stream.WriteInt64(recordSizeField);
file.Stream.WriteByte((byte)versionMadeBy);
file.Stream.WriteByte((byte)hostSystem);
file.Stream.WriteUInt16((ushort)VersionNeeded);
file.Stream.WriteUInt32(diskNumber);
file.Stream.WriteUInt32(directoryDisk);
file.Stream.WriteInt64(entriesOnDisk);
file.Stream.WriteInt64(TotalEntries);
file.Stream.WriteInt64(CentralDirSize);
file.Stream.WriteInt64(CentralDirOffset);
if(extensibleData.Length!=0)
{
file.Stream.Write(extensibleData, 0, extensibleData.Length);
}
// Entry counts above int.MaxValue are rejected before the locator is written.
if(TotalEntries>2147483647)
{
throw new ZipException(("Too many entries in the ZIP archive."),(ArchiveProblemType.UnsupportedFeature));
}
locator.Write();
}
}
/// <summary>
/// Locator pointing at the ZIP64 end record. When reading, only single-disk archives are accepted;
/// a newly built locator uses disk 0 of one disk.
/// </summary>
internal class Zip64Locator
{
private uint recordDisk;
public long RecordOffset;
private uint diskCount;
private readonly ZipArchiveFile file;
public Zip64Locator(ZipArchiveFile source)
{
file=source;
diskCount=1;
}
public Zip64Locator(ZipArchiveFile source,long offset)
{
file=source;
file.Stream.Seek(offset, SeekOrigin.Begin);
if(117853008 != file.Stream.ReadUInt32())
{
throw new ZipException(("Invalid or corrupted ZIP archive."),(new ZipException(("Cannot find ZIP64 end-of-central-directory record."),(ArchiveProblemType.CorruptedArchive))));
}
recordDisk = file.Stream.ReadUInt32();
RecordOffset = file.Stream.ReadInt64();
diskCount = file.Stream.ReadUInt32();
if(recordDisk>0 || diskCount>1)
{
throw new ZipException(("Multidisk archives are not supported."),(ArchiveProblemType.UnsupportedFeature));
}
}
/// <summary>
/// A negative offset returns false without seeking. Otherwise the stream is left just after the
/// four bytes read.
/// </summary>
public static bool IsPresent(ZipArchiveFile source,long offset)
{
if(offset<0)
{
return false;
}
source.Stream.Seek(offset, SeekOrigin.Begin);
return 117853008 == source.Stream.ReadUInt32();
}
public void Write()
{
file.Stream.WriteUInt32(117853008u);
file.Stream.WriteUInt32(recordDisk);
file.Stream.WriteInt64(RecordOffset);
file.Stream.WriteUInt32(diskCount);
}
}
