/*
 * Keeps the archive's entries in a list ordered by header offset, together with an item collection
 * and a path tree, and tracks the lowest entry index whose local or central header must be
 * rewritten. The initial read feeds entries through ResolveItem and InsertEntry. Synchronize must
 * then run exactly once, because FlushChanges throws until it has. Edits such as ChangeEntryHeader
 * and DeleteEntry lower the dirty indexes and adjust counters on session.Header. ReportProgress
 * moves entry data through the archive stream, and FlushChanges writes headers from the first
 * dirty central index to the end.
 */
using Rebex.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

internal class ZipArchiveEditor2:ProgressReporterBase<ZipShrinkProgressEventArgs>
{
 private readonly ArchiveTree tree;
 private readonly ZipItemCollection items;
 private readonly List<ZipEntry> entries;
 private bool initialReadDone;
 /// <summary>
 /// Sum of CentralHeaderLength for entries inserted before Synchronize, which copies it into
 /// Header.bqd.
 /// </summary>
 private uint pendingCentralDirectorySize;
 private bool hasChanges;
 private bool isSynchronized;
 /// <summary>
 /// int.MaxValue means no entry is dirty. MarkLocalDirty and MarkCentralDirty only ever lower these
 /// indexes, and FlushChanges resets them to the entry count.
 /// </summary>
 private int firstDirtyLocalIndex;
 private int firstDirtyCentralIndex;
 public readonly ZipArchiveEditor session;
 public readonly ZipItem rootItem;
 public ZipArchive StreamContext=>session.Context;
 [IndexerName("Entry")]
 public ZipEntry this[int index]=>entries[index];
 public int EntryCount=>entries.Count;
 /// <summary>
 /// Every change clears isSynchronized, so the state recorded by Synchronize lasts only until the
 /// next edit.
 /// </summary>
 public bool HasChanges{get=>hasChanges;private set{hasChanges=value;isSynchronized=false;}}
 public bool IsSynchronized{get=>isSynchronized;}
 public ZipArchiveEditor2(ZipArchiveEditor editor)
 {
  session=editor;
  rootItem=new ZipItem(ZipEntry.CreateRoot(editor));
  entries=new List<ZipEntry>();
  items=ZipItemCollection.Create(editor.Context.Options.wsx);
  tree=new ArchiveTree(this);
  firstDirtyLocalIndex=firstDirtyCentralIndex=int.MaxValue;
 }
 /// <summary>
 /// Totals the sizes of non-directory entries and then empties the editor. For example, files of 10
 /// and 30 compressed bytes plus one directory give FilesAffected 2 and FilesCompressedLength 40.
 /// </summary>
 public ArchiveOperationResult GetOperationResult()
 {
  var result=new ArchiveOperationResult();
  for(int i=0;i<entries.Count;i++)
  {
   if(entries[i].ItemType!=ArchiveItemType.Directory)
   {
    result.FilesAffected++;
    result.FilesCompressedLength+=entries[i].CompressedSize;
    result.FilesUncompressedLength+=entries[i].UncompressedSize;
   }
  }
  session.Header.soc(-session.Header.bqb);
  session.Header.bqf=0;
  session.Header.bqd=0;
  entries.Clear();
  items.jak();
  tree.Reset();
  firstDirtyCentralIndex=0;
  HasChanges=true;
  return result;
 }
 public void Synchronize()
 {
  // A second call throws, so the pending offsets below are assigned only once.
  if(initialReadDone)throw new ZipException("Cannot perform operation. Initial read was already performed.",ArchiveProblemType.InternalError);
  initialReadDone=true;
  // Clamps the index so that FlushChanges can start its loop there and can read the entry before
  // it.
  if(firstDirtyCentralIndex>entries.Count)firstDirtyCentralIndex=entries.Count;
  var count=entries.Count-1;
  // Each entry's pending offset is Header.jui plus the next entry's HeaderOffset, and the last
  // entry uses Header.bqh. With no entries, count is -1 and neither step runs.
  for(var i=0;i<count;i++)entries[i].SetPendingOffset(session.Header.jui+entries[i+1].HeaderOffset);
  if(count>=0)entries[count].SetPendingOffset(session.Header.bqh);
  if(!StreamContext.IsDisposed)
  {
   long endOffset=0;
   if(count>=0)endOffset=entries[count].DataHandler.nlq;
   // If bqf and bqb already match the entries, only a changed central size is marked, from
   // entries.Count, so no header is rewritten. Otherwise all three values are reset and every
   // central header is marked dirty.
   if(session.Header.bqf==endOffset&&session.Header.bqb==entries.Count)
   {
    if(session.Header.bqd!=pendingCentralDirectorySize)
    {
     session.Header.bqd=pendingCentralDirectorySize;
     MarkCentralDirty(entries.Count);
    }
   }
   else
   {
    session.Header.bqf=endOffset;
    session.Header.bqd=pendingCentralDirectorySize;
    session.Header.soc(entries.Count-session.Header.bqb);
    MarkCentralDirty(0);
   }
  }
  // Link targets are set only here, once every item is known.
  for(var i=0;i<items.Count;i++)if(items[i].IsLink)items[i].Header.SetLinkTarget(items[i]);
  isSynchronized=hasChanges;
 }
 public ZipItem ResolveItem(ZipEntry entry)
 {
  var item=tree.AddItem(entry);
  if(item!=null)
  {
   items.jah(item);
   if(item.Header.IsVirtual)InsertEntry(item.Header);
  }
  return item;
 }
 public void InsertEntry(ZipEntry entry)
 {
  if(!entry.IsVirtual)throw new ZipException("Cannot perform operation. Item is virtual.",ArchiveProblemType.InternalError);
  if(initialReadDone)
  {
   session.Header.bqf+=entry.DataHandler.nll;
   session.Header.bqd+=entry.CentralHeaderLength;
   session.Header.soc(1);
   MarkCentralDirty(0);
  }
  else pendingCentralDirectorySize+=entry.CentralHeaderLength;
  // An entry whose offset lies past the last one is appended directly. Any other entry is placed
  // by BinarySearch.
  if(entries.Count==0||entry.HeaderOffset>entries[entries.Count-1].HeaderOffset)
  {
   entries.Add(entry);
   return;
  }
  var index=entries.BinarySearch(entry);
  // An exact match means two central headers point at one local header, so the archive is rejected
  // as corrupted.
  if(index>=0)throw new ZipException("Invalid or corrupted ZIP archive.",new ZipException("There are two central directory headers referring to the same local header.",ArchiveProblemType.CorruptedArchive));
  // The complement of a negative result is the insertion point, so -3 becomes index 2.
  index=~index;
  entries.Insert(index,entry);
  // During the initial read, the entries after the insertion point have shifted, so marking starts
  // at that point.
  if(!initialReadDone)MarkCentralDirty(index);
 }
 private void MarkLocalDirty(int index)
 {
  if(index<firstDirtyLocalIndex)firstDirtyLocalIndex=index;
  HasChanges=true;
 }
 private void MarkCentralDirty(int index)
 {
  if(index<firstDirtyCentralIndex)firstDirtyCentralIndex=index;
  HasChanges=true;
 }
 public void MarkAllDirty()=>MarkCentralDirty(0);
 public void ChangeEntryHeader(ZipEntry entry,bool centralOnly,uint oldCentralHeaderLength)
 {
  if(!entry.IsVirtual)throw new ZipException("Cannot perform operation. Cannot change virtual header.",ArchiveProblemType.InternalError);
  if(centralOnly)
  {
   // Adjusts bqd by the change in length. For example, an old length of 60 and a new length of 75
   // add 15.
   session.Header.bqd=session.Header.bqd+entry.CentralHeaderLength-oldCentralHeaderLength;
   MarkCentralDirty(entries.BinarySearch(entry));
  }
  else MarkLocalDirty(entries.BinarySearch(entry));
 }
 /// <summary>
 /// Returns true when entries remain after the removed one, meaning data follows the gap.
 /// </summary>
 public bool DeleteEntry(ZipEntry entry)
 {
  if(entry.IsRoot)throw new ZipException("Cannot delete root directory.",ArchiveProblemType.InternalError);
  if(entry.IsDeleted)throw new ZipException("Cannot perform operation. Item is already deleted.",ArchiveProblemType.InternalError);
  if(entry.ItemType==ArchiveItemType.Directory&&((ArchiveTree.DirectoryNode)entry.Settings).ChildCount>0)throw new ZipException(StringFormatter.Format("Directory ('{0}') is not empty.",new object[]{entry.NormalizedPath}),ArchiveProblemType.InternalError);
  tree.RemoveItem(entry);
  var dataFollows=false;
  if(entry.IsVirtual)
  {
   session.Header.bqd-=entry.CentralHeaderLength;
   session.Header.soc(-1);
   var index=entries.BinarySearch(entry);
   entries.RemoveAt(index);
   if(index!=entries.Count)
   {
    dataFollows=true;
    MarkCentralDirty(index);
   }
   else
   {
    // Removing the last entry sets bqf to the previous entry's nlq, or to 0 when the list is now
    // empty.
    if(entries.Count==0)session.Header.bqf=0;else session.Header.bqf=entries[index-1].DataHandler.nlq;
    MarkCentralDirty(0);
   }
  }
  items.jaj(entry.Settings.Item);
  entry.MarkDeleted();
  return dataFollows;
 }
 public ZipItemCollection GetZipItems()=>items;
 public ZipItemCollection GetItemsByPath(string path)=>tree.GetDirectory(path);
 public ZipItem GetItemByPath(string path)=>tree.GetItem(path);
 public void RemoveFromIndex(ZipEntry entry)=>tree.RemoveItem(entry);
 public void AddToIndex(ZipEntry entry)=>tree.UpdateParent(entry);
 /// <summary>
 /// Packs the offsets: each entry gets the running sum of the nln values before it. Sizes of 100
 /// and 50 give offsets 0 and 100, and bqf becomes 150. Any entry whose offset changed is marked
 /// central-dirty.
 /// </summary>
 private ZipShrinkProgressEventArgs CreateShrinkProgress(ArchiveOperation operation)
 {
  int itemsToMove=0;
  long bytesToMove=0,offset=0,centralDirectorySize=0;
  for(var i=0;i<entries.Count;i++)
  {
   if(entries[i].SetRelativeOffset(offset))MarkCentralDirty(i);
   if(entries[i].NeedsRewrite())MarkLocalDirty(i);
   if(entries[i].DataHandler.nlu)
   {
    itemsToMove++;
    bytesToMove+=entries[i].DataHandler.nln;
   }
   offset+=entries[i].DataHandler.nln;
   centralDirectorySize+=entries[i].CentralHeaderLength;
  }
  if(session.Header.bqf!=offset)
  {
   session.Header.bqf=offset;
   MarkCentralDirty(0);
  }
  session.Header.bqd=centralDirectorySize;
  return new ZipShrinkProgressEventArgs(operation,itemsToMove,bytesToMove);
 }
 public void ReportProgress(ArchiveOperation operation)
 {
  var args=CreateShrinkProgress(operation);
  // Forward and backward passes alternate, because an entry blocked by CanMoveEntry may be freed
  // once a neighbour has moved.
  for(;args.ItemsTotal>args.ItemsProcessed;)
  {
   for(var i=0;i<EntryCount;i++)
   {
    if(TryMoveEntry(i,args)&&args.ItemsTotal==args.ItemsProcessed)return;
   }
   for(var i=EntryCount-1;i>=0;i--)
   {
    if(TryMoveEntry(i,args)&&args.ItemsTotal==args.ItemsProcessed)return;
   }
  }
 }
 private bool TryMoveEntry(int index,ZipShrinkProgressEventArgs args)
 {
  var entry=entries[index];
  if(!entry.DataHandler.nlu)return false;
  if(!CanMoveEntry(index))return false;
  args.StartItem(entry.DataHandler.nln);
  // Passes this object as the reporter, so gkg receives the byte counts as the copy proceeds.
  StreamContext.Stream.jhv<ZipShrinkProgressEventArgs>(this,args,entry.DataHandler.nlo,entry.DataHandler.nlr,entry.DataHandler.nli);
  entry.DataHandler.vrf(entry.DataHandler.ysx,entry.DataHandler.nlr);
  args.CompleteItem(entry.DataHandler.nlk);
  if(StreamContext.HasShrinkProgressHandler)StreamContext.InvokeMarshaledAsync<ZipShrinkProgressEventArgs>(StreamContext.RaiseShrinkProgress,args.Clone());
  return true;
 }
 /// <summary>
 /// Raises progress only when AddBytesProcessed returns true, and the handler receives a clone of
 /// the args.
 /// </summary>
 void ProgressReporterBase<ZipShrinkProgressEventArgs>.gkg(ZipShrinkProgressEventArgs args,long bytes){if(args.AddBytesProcessed(bytes,StreamContext.HasShrinkProgressHandler))StreamContext.InvokeMarshaledAsync<ZipShrinkProgressEventArgs>(StreamContext.RaiseShrinkProgress,args.Clone());}
 private bool CanMoveEntry(int index)
 {
  // An entry is blocked when the previous entry's nlq exceeds its ysx, or when its own nlt exceeds
  // the next entry's nlj.
  if(index>0&&entries[index-1].DataHandler.nlq>entries[index].DataHandler.ysx)return false;
  if(index+1<entries.Count&&entries[index].DataHandler.nlt>entries[index+1].DataHandler.nlj)return false;
  return true;
 }
 public void FlushChanges(ArchiveAccess access)
 {
  if(!initialReadDone)throw new ZipException("Cannot perform operation. ZIP archive was not read completely.",ArchiveProblemType.InternalError);
  // Returns without writing anything when there are no changes or when access is the default
  // value.
  if(!HasChanges||access==default(ArchiveAccess))return;
  HasChanges=false;
  // Only entries below the first central-dirty index are rewound here, because the loop below
  // rewrites every entry from that index onward.
  for(int i=firstDirtyLocalIndex;i<firstDirtyCentralIndex;i++)if(entries[i].IsDirty)entries[i].Rewind();
  // Writing resumes right after the previous entry's LocalHeaderOffset plus CentralHeaderLength,
  // or at Header.bqh when it starts from entry 0.
  StreamContext.Stream.Seek(firstDirtyCentralIndex!=0?entries[firstDirtyCentralIndex-1].LocalHeaderOffset+entries[firstDirtyCentralIndex-1].CentralHeaderLength:session.Header.bqh,SeekOrigin.Begin);
  for(int i=firstDirtyCentralIndex;i<entries.Count;i++)entries[i].WriteHeaderAtCurrent();
  session.Header.sod(true);
  switch(access)
  {
   // Only lkg access finishes the data handlers that report nlv and then flushes the stream.
   case ArchiveAccess.lkg:
   {
    var index=Math.Min(firstDirtyLocalIndex,firstDirtyCentralIndex);
    while(index<entries.Count)
    {
     if(entries[index].DataHandler.nlv)entries[index].DataHandler.vre();
     index++;
    }
    StreamContext.Stream.Flush();
    break;
   }
  }
  // Setting both indexes to the entry count leaves nothing dirty until the next mark.
  firstDirtyCentralIndex=firstDirtyLocalIndex=entries.Count;
 }
}
