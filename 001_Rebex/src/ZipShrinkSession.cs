/*
 * Keeps the ZIP entries of one archive in local-header order, alongside a path tree and an item
 * collection, and tracks which headers need writing again. Entries are added while headers are
 * read. UpdateOffsets must then run once: it fixes each entry's offsets and switches AddEntry into
 * the mode where every change adjusts the central directory offset, size and entry count straight
 * away. CommitArchive requires that step and writes only from the lowest changed index.
 * RaiseProgressEvents compacts entries with non-standard local headers by moving their data back,
 * reporting progress through the ItemCallback interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Rebex.IO.Compression;

internal class ZipShrinkSession : ItemCallback<ZipShrinkProgressEventArgs>
{
    public readonly ZipArchive2 Context;
    public readonly ZipItem RootItem;

    private readonly ZipItemTree tree;
    private readonly ZipItemCollection items;
    /// <summary>
    /// Existing entries only, kept in ascending LocalHeaderOffset order by AddEntry. Lookups
    /// elsewhere use List.BinarySearch with the entries' default comparison, so this order must
    /// hold.
    /// </summary>
    private readonly List<ZipEntry> entries;

    /// <summary>
    /// False while the initial headers are being read. UpdateOffsets sets it once, after which
    /// AddEntry updates the central directory figures directly instead of summing
    /// initialDirectorySize.
    /// </summary>
    private bool headersRead;
    private bool modified;
    private bool saved;
    /// <summary>
    /// Lowest index whose header must be rewritten in place. int.MaxValue means none. Lowered only
    /// through MarkModifiedFrom and reset by CommitArchive.
    /// </summary>
    private int firstModifiedIndex;
    /// <summary>
    /// Lowest index from which every central header is written again sequentially. When it is 0,
    /// the central directory is written starting at its offset.
    /// </summary>
    private int firstDirtyIndex;
    /// <summary>
    /// Sum of CentralHeaderSize for entries added before UpdateOffsets. Used to restore
    /// CentralDirectorySize once reading ends.
    /// </summary>
    private uint initialDirectorySize;


    public ZipArchive Host => this.Context.Context;


    [IndexerName("Entry")]
    public ZipEntry this[int index] => this.entries[index];

    public int Count => this.entries.Count;

    public bool Modified
    {
        get => this.modified;
        // Any change to the flag, including clearing it, marks the session unsaved.
        private set
        {
            this.modified = value;
            this.saved = false;
        }
    }

    public bool Saved => this.saved;


    public ZipShrinkSession(ZipArchive2 context)
    {
        this.Context = context;
        this.RootItem = new ZipItem(ZipEntry.CreateRootItem(context));
        this.entries = new List<ZipEntry>();
        this.items = ZipItemCollection.Create(context.Context.Options.PathComparison);
        this.tree = new ZipItemTree(this);
        this.firstDirtyIndex = int.MaxValue;
        this.firstModifiedIndex = int.MaxValue;
    }

    /// <summary>
    /// Totals are gathered before anything is cleared. Directories are left out of the file counts.
    /// ShiftEntries with the negated TotalEntries brings the count to zero, and firstDirtyIndex 0
    /// makes the next commit write from the directory offset.
    /// </summary>
    public ArchiveOperationResult Reset()
    {
        var archiveOperationResult = new ArchiveOperationResult();
        for (var i = 0; i < this.entries.Count; i++)
        {
            if (this.entries[i].ItemType != ArchiveItemType.Directory)
            {
                archiveOperationResult.FilesAffected++;
                archiveOperationResult.FilesCompressedLength += this.entries[i].CompressedSize;
                archiveOperationResult.FilesUncompressedLength += this.entries[i].UncompressedSize;
            }
        }
        this.Context.Info.ShiftEntries((long)(-(long)this.Context.Info.TotalEntries));
        this.tree.Reset();
        this.Context.Info.CentralDirectoryOffset = 0L;
        this.Modified = true;
        this.items.ClearItems();
        this.Context.Info.CentralDirectorySize = 0L;
        this.entries.Clear();
        this.firstDirtyIndex = 0;
        return archiveOperationResult;
    }


    /// <summary>
    /// Each entry gets ArchiveStart plus the next entry's LocalHeaderOffset as the bound passed to
    /// SetDataOffset. The last entry gets CentralDirectoryOffset. With no entries, num is -1 and
    /// both steps are skipped.
    /// </summary>
    public void UpdateOffsets()
    {
        if (this.headersRead)
        {
            throw new ZipException("Cannot perform operation. Initial read was already performed.", ArchiveProblemType.InternalError);
        }
        this.headersRead = true;
        // firstDirtyIndex may still be int.MaxValue. It is clamped so CommitArchive's loops and
        // seek stay inside the list.
        if (this.firstDirtyIndex > this.entries.Count)
        {
            this.firstDirtyIndex = this.entries.Count;
        }
        int num = this.entries.Count - 1;
        for (int i = 0; i < num; i++)
        {
            this.entries[i].SetDataOffset(this.Context.Info.ArchiveStart + this.entries[i + 1].LocalHeaderOffset);
        }
        if (num >= 0)
        {
            this.entries[num].SetDataOffset(this.Context.Info.CentralDirectoryOffset);
        }

        // For a writable archive, the directory belongs right after the last record. Example:
        // three entries with TotalEntries recorded as 4 gives ShiftEntries(-1) and everything is
        // marked dirty. If only the size differs, dirty from Count writes just the directory
        // records.
        if (this.Host.IsWritable)
        {
            long num2 = 0L;
            if (num >= 0)
            {
                num2 = this.entries[num].DataWriter.RecordEndOffset;
            }
            if (this.Context.Info.CentralDirectoryOffset != num2 || this.Context.Info.TotalEntries != this.entries.Count)
            {
                this.Context.Info.CentralDirectoryOffset = num2;
                this.Context.Info.ShiftEntries((long)this.entries.Count - (long)this.Context.Info.TotalEntries);
                this.Context.Info.CentralDirectorySize = (long)((ulong)this.initialDirectorySize);
                this.MarkDirtyFrom(0);
            }
            else if (this.Context.Info.CentralDirectorySize != (long)((ulong)this.initialDirectorySize))
            {
                this.Context.Info.CentralDirectorySize = (long)((ulong)this.initialDirectorySize);
                this.MarkDirtyFrom(this.entries.Count);
            }
        }
        // Link targets are resolved only now that every item has been added.
        for (int i = 0; i < this.items.Count; i++)
        {
            if (this.items[i].IsLink)
            {
                this.items[i].FileHeader.UpdateLinkTarget(this.items[i]);
            }
        }
        // Saved is true only if nothing was marked during reading.
        this.saved = !this.modified;
    }

    /// <summary>
    /// The tree decides whether an entry yields an item. A null result records nothing. Items whose
    /// header does not exist are kept in the tree and collection but not in entries.
    /// </summary>
    public ZipItem ResolveItem(ZipEntry entry)
    {
        ZipItem zipItem = this.tree.AddItem(entry);
        if (zipItem != null)
        {
            this.items.AddItem(zipItem);
            if (zipItem.FileHeader.Exists)
            {
                this.AddEntry(zipItem.FileHeader);
            }
        }
        return zipItem;
    }


    public void AddEntry(ZipEntry entry)
    {
        if (!entry.Exists)
        {
            throw new ZipException("Cannot perform operation. Item is virtual.", ArchiveProblemType.InternalError);
        }
        // After reading, the directory offset moves forward by the entry's whole record length and
        // all central headers are marked for rewriting.
        if (this.headersRead)
        {
            this.Context.Info.CentralDirectoryOffset += entry.DataWriter.TotalEntryLength;
            this.Context.Info.ShiftEntries(1L);
            this.Context.Info.CentralDirectorySize += entry.CentralHeaderSize;
            this.MarkDirtyFrom(0);
        }
        else
        {
            this.initialDirectorySize += entry.CentralHeaderSize;
        }
        // Fast path for the usual ascending order. Example: offsets 0, 120, 300 and a new entry at
        // 200: BinarySearch returns ~2, and the entry is inserted at index 2.
        if (this.entries.Count == 0 || entry.LocalHeaderOffset > this.entries[this.entries.Count - 1].LocalHeaderOffset)
        {
            this.entries.Add(entry);
            return;
        }
        int num = this.entries.BinarySearch(entry);
        // A non-negative result means an entry with an equal comparison is already present, which
        // is reported as a corrupted archive.
        if (num >= 0)
        {
            throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("There are two central directory headers referring to the same local header.", ArchiveProblemType.CorruptedArchive));
        }

        num = ~num;

        this.entries.Insert(num, entry);
        // During reading, an out-of-order header means central and local order differ, so central
        // headers from the insertion point are written again.
        if (!this.headersRead)
        {
            this.MarkDirtyFrom(num);
        }
    }

    /// <summary>
    /// Only ever lowers the index. Both marking methods also set Modified, which clears Saved.
    /// </summary>
    private void MarkModifiedFrom(int index)
    {
        if (index < this.firstModifiedIndex)
        {
            this.firstModifiedIndex = index;
        }
        this.Modified = true;
    }

    private void MarkDirtyFrom(int index)
    {
        if (index < this.firstDirtyIndex)
        {
            this.firstDirtyIndex = index;
        }
        this.Modified = true;
    }

    public void MarkAllDirty()
    {
        this.MarkDirtyFrom(0);
    }

    /// <summary>
    /// A same-size header can be rewritten where it stands. A size change shifts every later
    /// central header, so those become dirty. Example: previousSize 80 and a new size of 92 adds 12
    /// to CentralDirectorySize.
    /// </summary>
    public void UpdateHeader(ZipEntry entry, bool sizeChanged, uint previousSize)
    {
        if (!entry.Exists)
        {
            throw new ZipException("Cannot perform operation. Cannot change virtual header.", ArchiveProblemType.InternalError);
        }

        if (!sizeChanged)
        {
            this.MarkModifiedFrom(this.entries.BinarySearch(entry));
            return;
        }

        this.MarkDirtyFrom(this.entries.BinarySearch(entry));
        this.Context.Info.CentralDirectorySize = this.Context.Info.CentralDirectorySize + (long)entry.CentralHeaderSize - (long)((ulong)previousSize);
    }

    public bool RemoveEntry(ZipEntry entry)
    {
        if (entry.IsRoot)
        {
            throw new ZipException("Cannot delete root directory.", ArchiveProblemType.InternalError);
        }
        if (entry.IsDeleted)
        {
            throw new ZipException("Cannot perform operation. Item is already deleted.", ArchiveProblemType.InternalError);
        }
        // Only empty directories can be removed. The handler of a directory entry is cast to a
        // folder node to read its child count.
        if (entry.ItemType == ArchiveItemType.Directory)
        {
            if (((ZipItemTree.ZipFolderNode)entry.Handler).ChildCount > 0)
            {
                throw new ZipException(StringFormatter.Format("Directory ('{0}') is not empty.", new object[]
                {
                    entry.NativePath
                }), ArchiveProblemType.InternalError);
            }
        }
        this.tree.DeleteItem(entry);
        bool result = false;
        if (entry.Exists)
        {
            this.Context.Info.CentralDirectorySize -= entry.CentralHeaderSize;
            this.Context.Info.ShiftEntries(-1L);
            int num = this.entries.BinarySearch(entry);
            this.entries.RemoveAt(num);
            // Removing a middle entry leaves a gap in the data, so true is returned and headers
            // from that index become dirty.
            if (num != this.entries.Count)
            {
                result = true;
                this.MarkDirtyFrom(num);
            }
            else
            {
                // Removing the last entry lets the directory start at the end of the new last
                // record, or at 0 when none remain.
                if (this.entries.Count > 0)
                {
                    this.Context.Info.CentralDirectoryOffset = this.entries[num - 1].DataWriter.RecordEndOffset;
                }
                else
                {
                    this.Context.Info.CentralDirectoryOffset = 0L;
                }
                this.MarkDirtyFrom(0);
            }
        }
        // Runs for virtual entries as well, so the item collection and the entry's state match the
        // tree.
        this.items.RemoveItem(entry.Handler.Item);
        entry.Delete();
        return result;
    }

    public ZipItemCollection GetItems()
    {
        return this.items;
    }

    public ZipItemCollection GetItemsByPath(string path)
    {
        return this.tree.ListDirectory(path);
    }

    public ZipItem GetItemByPath(string path)
    {
        return this.tree.GetItem(path);
    }

    /// <summary>
    /// These two change only the path tree. entries and items are left as they are.
    /// </summary>
    public void RemoveFromMap(ZipEntry entry)
    {
        this.tree.DeleteItem(entry);
    }

    public void AddToMap(ZipEntry entry)
    {
        this.tree.AttachItem(entry);
    }


    /// <summary>
    /// Lays out the entries as if packed back to back. num2 is the running start offset; whenever
    /// UpdateHeaderOffset reports a change, headers are marked dirty from that index. Non-standard
    /// entries are counted along with their byte length to give the progress totals. The directory
    /// offset and size are then set to the packed values.
    /// </summary>
    private ZipShrinkProgressEventArgs PrepareShrink(ArchiveOperation operation)
    {
        long num = 0L;
        long num2 = 0L;
        long num3 = 0L;
        int num4 = 0;
        for (int i = 0; i < this.entries.Count; i++)
        {
            if (this.entries[i].UpdateHeaderOffset(num2))
            {
                this.MarkDirtyFrom(i);
            }
            if (this.entries[i].HasPendingChanges())
            {
                this.MarkModifiedFrom(i);
            }
            if (this.entries[i].DataWriter.HasNonStandardHeader)
            {
                num4++;
                num += this.entries[i].DataWriter.TotalEntryLength;
            }
            num2 += this.entries[i].DataWriter.TotalEntryLength;
            num3 += this.entries[i].CentralHeaderSize;
        }
        if (this.Context.Info.CentralDirectoryOffset != num2)
        {
            this.Context.Info.CentralDirectoryOffset = num2;
            this.MarkDirtyFrom(0);
        }
        this.Context.Info.CentralDirectorySize = num3;
        return new ZipShrinkProgressEventArgs(operation, num4, num);
    }

    /// <summary>
    /// Alternates forward and backward passes. Moving one entry can free room that lets a neighbour
    /// move on a later pass. It returns as soon as the processed count reaches the total.
    /// </summary>
    public void RaiseProgressEvents(ArchiveOperation operation)
    {
        ZipShrinkProgressEventArgs args = this.PrepareShrink(operation);
        while (args.ItemsTotal > args.ItemsProcessed)
        {
            for (int i = 0; i < Count; i++)
            {
                if (MoveEntry(i, args) && args.ItemsTotal == args.ItemsProcessed)
                {
                    return;
                }
            }
            for (int i = Count - 1; i >= 0; i--)
            {
                if (MoveEntry(i, args) && args.ItemsTotal == args.ItemsProcessed)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Copies CompressedSizeWithDescriptor bytes from HeaderEndOffset to DataStartOffset, then
    /// records the header's new position. The handler receives a clone because it runs
    /// asynchronously while args keeps changing.
    /// </summary>
    private bool MoveEntry(int index, ZipShrinkProgressEventArgs args)
    {
        ZipEntry entry = this.entries[index];
        if (entry.DataWriter.HasNonStandardHeader)
        {
            bool valid = this.CanMoveEntry(index);
            if (valid)
            {
                args.StartItem(entry.DataWriter.TotalEntryLength);
                this.Host.EntryStream.CopyData<ZipShrinkProgressEventArgs>(this, args, entry.DataWriter.HeaderEndOffset, entry.DataWriter.DataStartOffset, entry.DataWriter.CompressedSizeWithDescriptor);
                entry.DataWriter.RelocateHeader(entry.DataWriter.StartOffset, entry.DataWriter.DataStartOffset);
                args.CompleteItem(entry.DataWriter.TotalEntryLength);
                if (this.Host.HasShrinkProgressHandler)
                {
                    this.Host.RunOnContextAsync<ZipShrinkProgressEventArgs>(new Action<ZipShrinkProgressEventArgs>(this.Host.OnShrinkProgress), args.Clone());
                }
                return true;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Called by CopyData as bytes are copied. AddItemBytes decides whether this step deserves a
    /// progress event.
    /// </summary>
    void ItemCallback<ZipShrinkProgressEventArgs>.ReportProgress(ZipShrinkProgressEventArgs args, long bytes)
    {
        if (args.AddItemBytes(bytes, this.Host.HasShrinkProgressHandler))
        {
            this.Host.RunOnContextAsync<ZipShrinkProgressEventArgs>(new Action<ZipShrinkProgressEventArgs>(this.Host.OnShrinkProgress), args.Clone());
        }
    }

    /// <summary>
    /// An entry is refused while the previous record ends past this entry's start, or while this
    /// entry ends past the next entry's local header.
    /// </summary>
    private bool CanMoveEntry(int index)
    {
        if (index > 0 && this.entries[index - 1].DataWriter.RecordEndOffset > this.entries[index].DataWriter.StartOffset)
        {
            return false;
        }
        if (index + 1 < this.entries.Count && this.entries[index].DataWriter.EntryEndOffset > this.entries[index + 1].DataWriter.LocalHeaderOffset)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Entries between firstModifiedIndex and firstDirtyIndex keep their central positions, so only
    /// modified ones are rewritten one by one. From firstDirtyIndex on, headers are written in
    /// sequence, starting just after the previous entry's central header.
    /// </summary>
    public void CommitArchive(ZipUpdateKind updateKind)
    {
        if (!this.headersRead)
        {
            throw new ZipException("Cannot perform operation. ZIP archive was not read completely.", ArchiveProblemType.InternalError);
        }

        if (!this.Modified)
        {
            return;
        }
        if (updateKind == ZipUpdateKind.None)
        {
            return;
        }
        this.Modified = false;
        for (int i = this.firstModifiedIndex; i < this.firstDirtyIndex; i++)
        {
            if (this.entries[i].IsModified)
            {
                this.entries[i].RewriteHeader();
            }
        }
        if (this.firstDirtyIndex == 0)
        {
            this.Host.EntryStream.Seek(this.Context.Info.CentralDirectoryOffset, SeekOrigin.Begin);
        }
        else
        {
            this.Host.EntryStream.Seek(this.entries[this.firstDirtyIndex - 1].HeaderPosition + this.entries[this.firstDirtyIndex - 1].CentralHeaderSize, SeekOrigin.Begin);
        }
        for (int j = this.firstDirtyIndex; j < this.entries.Count; j++)
        {
            this.entries[j].WriteHeaderHere();
        }
        this.Context.Info.WriteCentralDirectory(true);
        int num2;

        // Immediate updates also write each dirty local header, starting from the lower of the two
        // indexes, and flush the stream.
        if (updateKind == ZipUpdateKind.Immediate)
        {
            int num = Math.Min(this.firstModifiedIndex, this.firstDirtyIndex);
            while (num < this.entries.Count)
            {
                if (this.entries[num].DataWriter.IsDirty)
                {
                    this.entries[num].DataWriter.SeekAndWriteHeader();
                }
                num++;
            }
            this.Host.EntryStream.Flush();
        }

        // Both indexes are set to Count, so the next commit starts with nothing pending.
        this.firstDirtyIndex = (num2 = this.entries.Count);
        this.firstModifiedIndex = num2;
    }
}
