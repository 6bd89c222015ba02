/*
 * Adapts a ZIP archive to a generic batch-transfer engine, so that adding, extracting, deleting
 * and listing archive entries all run through one inherited Transfer routine. The public entry
 * points pick a TransferAction and call Transfer; the base class then calls back into the
 * protected overrides to scan entries, find targets, compress or extract data, and create
 * directories. Translation goes both ways between ArchiveOperation and TransferAction: the public
 * calls map operations to actions, and progress and problem reports map them back for the
 * archive's events. Per-item context lives in the inherited State, and ExtractItems restores State
 * after it scans a directory.
 */
using System;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

internal class ZipArchiveTransfer : TransferHandlerBase
{
	/// <summary>
	/// Every override reads options from this archive and delegates entry work to it.
	/// </summary>
	private ZipArchive archive;

	#region Constructor

	public ZipArchiveTransfer(ZipArchive sarchive)
	{
		this.archive = sarchive;
	}

	#endregion
	
	#region Internal Members

	/// <summary>
	/// Passes the archive's TargetMode and HostSystem into the transfer; an unknown operation
	/// throws before anything runs.
	/// </summary>
	public void RunOperation(ArchiveOperation soperation, ItemList ssourceItem, string sdestinationDirectoryPath, TransferMethod sscanMode, ActionOnExistingFiles solfScanMode)
	{
		Transfer(ToTransferAction(soperation), ssourceItem, sdestinationDirectoryPath, sscanMode, archive.Options.TargetMode, archive.Options.HostSystem, solfScanMode, null);
	}
	public ZipItemCollection GetItemsOfKind(ItemList ssourcePattern, ItemTypeFilter sitemType)
	{
		// A listing transfer fills ScannedItems; the collection below is built from that result
		// afterwards.
		Transfer(TransferAction.Listing, ssourcePattern, null, TransferMethod.Copy, CharsetMode.None, archive.Options.HostSystem, ActionOnExistingFiles.ThrowException, null);

		// Uses the archive's PathComparison, so the returned collection matches names the same way
		// the archive does.
		ZipItemCollection sitems = ZipItemCollection.Create(archive.Options.PathComparison);
		// Walks the scan results from the last to the first, so items are added in the reverse of
		// scanning order.
		for (int i = ScannedItems.Count - 1; i >= 0; i--)
		{
			FileItem sentryInfo = ScannedItems[i].Entry;
			// A link entry contributes its target rather than the link itself; anything that is
			// not a ZipItem ends the call with an internal error.
			ZipItem svi = (sentryInfo.IsLink ? sentryInfo.LinkTarget : sentryInfo.Item) as ZipItem;
			if (svi == null)
				throw new ZipException("A ZipItem expected.", ArchiveProblemType.InternalError);
		
			if(ArgumentValidator2.HasItemType(sitemType, svi.ItemType))
				sitems.AddItem(svi);
		}

		return sitems;
	}
	public void ReportItem(ZipItem sitem, ItemList sdestinationDirectoryPath)
	{
		// Runs a deleting transfer over the given paths; a null item passes a null FileItem
		// instead of wrapping one.
		Transfer(TransferAction.Deleting, sdestinationDirectoryPath, null, TransferMethod.Copy, CharsetMode.None, archive.Options.HostSystem, ActionOnExistingFiles.ThrowException, (sitem == null ? null : CreateFileItem(sitem)));
	}
	public void DownloadItem(ZipItem sencryptionNameContainer, string sdestinationFileFullName, ArchiveMode sreuseFileMode, ActionOnExistingFiles solfScanMode)
	{
		bool result = sencryptionNameContainer.IsDirectory;

		string dname;

		// For a directory, Path.Combine appends a "." segment, so "docs" becomes "docs", a
		// separator, then "."; a file keeps its path unchanged.
		if (result) dname = System.IO.Path.Combine(sencryptionNameContainer.Path, ".");

		else dname = sencryptionNameContainer.Path;

		// The source is one ArchiveOperationContext built for Extract, and the entry itself is
		// passed as the known source FileItem.
		Transfer(TransferAction.Downloading, new ItemList(new ArchiveOperationContext(archive.Options, dname, sreuseFileMode, ArchiveOperation.Extract, false)),
		    sdestinationFileFullName, TransferMethod.Copy, CharsetMode.None, archive.Options.HostSystem, solfScanMode, CreateFileItem(sencryptionNameContainer));
	}
	#endregion
	#region Private Members

	private FileItem CreateFileItem(ZipItem sitem)
	{
		// The FileItem keeps the ZipItem as its Item, which later casts to ZipItem in
		// ChecksumMatches, FindItem and ExtractItem depend on.
		return new FileItem(sitem, sitem.Name, sitem.Path);
	}
	private static TransferAction ToTransferAction(ArchiveOperation sopCode)
	{
		switch (sopCode)
		{
			case ArchiveOperation.Add: return TransferAction.Uploading;
			case ArchiveOperation.Extract: return TransferAction.Downloading;
			case ArchiveOperation.Delete: return TransferAction.Deleting;
			case ArchiveOperation.GetItems: return TransferAction.Listing;
			default: throw new ZipException("Invalid operation ID.", ArchiveProblemType.InternalError);
		}
	}
	/// <summary>
	/// Inverse of ToTransferAction; progress and problem events use it to report the current
	/// State.Action as an archive operation.
	/// </summary>
	private static ArchiveOperation ToArchiveOperation(TransferAction saction)
	{
		switch (saction)
		{
			case TransferAction.Uploading: return ArchiveOperation.Add;
			case TransferAction.Downloading: return ArchiveOperation.Extract;
			case TransferAction.Deleting: return ArchiveOperation.Delete;
			case TransferAction.Listing: return ArchiveOperation.GetItems;
			default: throw new ZipException("Invalid action.", ArchiveProblemType.InternalError);
		}
	}
	#endregion


	protected override ChecksumAlgorithm ChecksumAlgorithm => ChecksumAlgorithm.CRC32;
	protected override bool SupportsSymlinks => false;

	protected override bool UsesItemNames => true;

	protected override bool SupportsAppend => false;

	protected override string ArchiveName => archive.FilePath;

	protected override string GetSelfAddMessage(string spath)
	{
		return "Cannot add the file that represents the ZIP archive itself.";
	}

	protected override string GetFileName(string spath)
	{
		// If trimming leaves an empty string, as a path made only of trim characters would, the
		// primary separator is returned so the root still has a name.
		string dd = archive.NormalizeDirectoryPath(spath).TrimEnd(TrimChars);

		switch (dd)
		{
			case "":
				return PrimarySeparator.ToString();

			default:
				return dd;
			
		}
	}

	protected override void Refresh()
	{
		// The base engine calls this between steps, so a cancellation on the archive surfaces here
		// as an exception.
		archive.ThrowIfCanceled();
	}

	protected override Exception TranslateException(Exception serror)
	{
		if (serror == null)
			return null;

		// Only a cancellation wrapped as the inner exception is rewrapped; every other error
		// returns null.
		ZipException ce = serror.InnerException as ZipException;
		if (ce != null && ce.ProblemType == ArchiveProblemType.OperationCanceled)
			return new ZipException(ce);

		return null;
	}

	protected override bool ChecksumMatches(FileItem slocal, FileItem sremote)
	{
		// Checksum comparison needs a local file and a non-directory archive entry, and any other
		// pairing is an internal error.
		if (!((slocal.Item as LocalItem) is LocalItem itemCandidate) || itemCandidate.IsDirectory)
			throw new ZipException("Invalid local item to calculate a checksum.", ArchiveProblemType.InternalError);

		if ((!(sremote.Item is ZipItem archiveItem)) || archiveItem.IsDirectory)
			throw new ZipException("Invalid zip item to calculate a checksum.", ArchiveProblemType.InternalError);
		
		// Compares the CRC-32 stored in the entry with one computed from the local file's content.
		return archiveItem.Crc32 == (itemCandidate.ComputeCrc32());
	}

	protected override FileItem ResolveLinkTarget(string spath, bool sfollow, FileItem slink)
	{
		throw new ZipException("ResolveLink method not supported.", ArchiveProblemType.InternalError);
	}

	protected override FileItem FindItem(string spath, FileItem ssource)
	{
		// A null result from the archive means the path has no entry, and the engine receives
		// null.
		ZipItem item = this.archive.GetItemCore(spath, false);
		if (item == null)
		{
			return null;
		}
		else if (ssource == null || ssource.IsVirtual)
		{
			// With no real source, the found entry is returned under the requested path.
			return new FileItem(item, item.Name, spath);
		}
		else if (!((ssource.Item as ZipItem) is ZipItem srcItem))
			throw new ZipException("Invalid item.", ArchiveProblemType.InternalError);
		else if (srcItem.EntryName == item.EntryName)
			return new FileItem(srcItem, srcItem.Name, spath);
		else
			return null;
	}

	protected override int ExtractItems(PathSpec sspec, bool sskipScan)
	{
		// The returned count always covers every entry in the directory, including entries that
		// are skipped, masked or reported.
		var srcGlobItems = this.archive.GetDirectoryItems(sspec.Path);

		if (!sskipScan)
		{
			// The loop below changes State through SetCurrentItem; the clone is restored in
			// finally, so the caller's State survives even when HandleProblem throws.
			var backupBatchState = this.State.Clone();

			try
			{
				for (int i = 0; i < srcGlobItems.Count; i++)
				{
					string dstItemF;
					string dstTargetF;

					// [ISSUE DN65492] Do not extract items having unsupported encryption method.
					if (CheckUnsupportedItems && !srcGlobItems[i].FileHeader.CanExtract(true))
					{
						// raise BatchProblem event
						dstItemF = GetItemPath(sspec.Path, srcGlobItems[i].Name, true);
						dstTargetF = GetItemPath(sspec.Tag, srcGlobItems[i].Name, false);
						// Sets the current item before the error is built, because
						// CreateTransferError reads State.ItemPath and State.TargetPath.
						this.State.SetCurrentItem(srcGlobItems[i], dstItemF, dstTargetF);

						string encryptionNameContainer = srcGlobItems[i].FileHeader.VersionNeeded == ZipVersion.ProprietaryEncryption
							? "This file uses PKWARE's proprietary encryption algorithm."
							: "Item type or compression method or encryption method is not supported.";

						var ex = CreateTransferError(StringFormatter.Format("Item cannot be extracted ('{0}'): {1}", dstItemF, encryptionNameContainer),
						            null, TransferProblemType.UnsupportedFeature);

						BatchProblemReactions sfileReaction;
						// Options.NameRule picks the reaction to an entry that cannot be
						// extracted: Fail or Skip, and any other value throws an internal error.
						AccessMode3 extractMetod = archive.Options.NameRule;
						switch (extractMetod)
						{
							case AccessMode3.Fail:
								sfileReaction = BatchProblemReactions.Fail;
								break;

							case AccessMode3.Skip:
								sfileReaction = BatchProblemReactions.Skip;
								break;

							default:
								throw new ZipException("Invalid ArchiveUnsupportedFeatureExtractMode.", ArchiveProblemType.InternalError);
						}

						HandleProblem(ex, TransferProblemType.UnsupportedFeature,
						    sspec.Entry, null,
						    sfileReaction, BatchProblemReactions.Skip, out _);
					}
					else if (this.IsMasked(srcGlobItems[i], true) && !sspec.Parent.IsMatch(srcGlobItems[i].Path, this.PathComparison, MatchOptions.Default))
					{
						continue;
					}
					else
					{
						this.AddItem(sspec, this.CreateFileItem(srcGlobItems[i]));
					}
				}
			}
			finally
			{
				this.State = backupBatchState;
			}
		}

		return srcGlobItems.Count;
	}

	protected override char PrimarySeparator => ArgumentValidator.PathSeparator;
	protected override char AlternateSeparator => ArgumentValidator.AltPathSeparator;
	protected override char[] PathSeparators => archive.Options.Separators;

	protected override bool CanCreateDirectories()
	{
		return true;
	}

	protected override Exception CreateError(string smessage)
	{
		return new ZipException(smessage);
	}

	protected override Exception CreateNotFoundError(string smessage)
	{
		return new ZipException(smessage, ArchiveProblemType.ItemNotFound);
	}

	protected override Exception CreateTransferError(string smessage, Exception sinnerException, TransferProblemType sproblemType)
	{
		// Walks the whole InnerException chain; the first ZipException whose problem type is one
		// of the three listed keeps that type in the new error.
		for(var cur = sinnerException; cur!=null; cur = cur.InnerException)
		{
			if (cur is ZipException zipex)
			{
				switch (zipex.ProblemType)
				{
					case (ArchiveProblemType)102:
					case (ArchiveProblemType)103:
					case ArchiveProblemType.IncorrectPasswordOrCorruptedData:
					{

						return new ZipException(smessage, sinnerException, zipex.ProblemType, this.State.ItemPath, this.State.TargetPath);
					}
				}
			}
		}

		// If nothing in the chain matches, the transfer problem type is cast straight to an
		// ArchiveProblemType.
		return new ZipException(smessage, sinnerException, (ArchiveProblemType)sproblemType, this.State.ItemPath, this.State.TargetPath);

	}

	protected override void CreateDirectory(string spath)
	{
		// When DeleteImmediately is set, the directory is always created; otherwise a current item
		// that is a file skips the call.
		if (archive.Options.DeleteImmediately)
		{
			this.archive.CreateDirectoryCore(spath, State.TargetPath, ZipUpdateKind.Delete);
		}
		else
		{
			var fNewArchiveItem = GetCurrentItem();
			if (fNewArchiveItem != null && fNewArchiveItem.Entry.IsFile)
			{
				return;
			}

			this.archive.CreateDirectoryCore(spath, State.TargetPath, ZipUpdateKind.Delete);
		}
	}

	protected override long CompressItem(FileItem ssource, FileItem starget, string ssourcePath, string stargetPath, bool sreplace)
	{
		try
		{
			// On replace, the existing entry must be a non-directory ZipItem, and it is removed
			// before the new data is added.
			if (sreplace)
			{
				if (!((starget.Item as ZipItem) is ZipItem zi) || zi.IsDirectory)
					throw new ZipException("Invalid item to compress.", ArchiveProblemType.InternalError);
				this.archive.RemoveItem(zi, false);
				
			}

			Int64 nchb;

			// The progress template carries the source length and timestamp, with the file and
			// byte counters taken from State at call time.
			nchb = this.archive.ProcessFileAdd(ssourcePath, stargetPath, new ZipProgressChangedEventArgs(
			                            	ArchiveOperation.Add, ArchiveOperationStep.FileDataBlockProcessed,
			                            	stargetPath, ssourcePath, ssource.Length, ssource.LastWriteTime, 0, this.State.TotalFiles, this.State.ProcessedFiles, this.State.ProcessedFiles,
			                            	this.State.TotalBytes, this.State.ProcessedBytes));

			return nchb;
		}
		catch (UnauthorizedAccessException ex)
		{
			// Access and I/O failures are rewrapped as PathException naming the target path, with
			// the original error kept as inner.
			throw new PathException(StringFormatter.Format("Cannot add file ('{0}'). " + ex.Message, stargetPath), ex);
		}
		catch (System.IO.IOException ex)
		{
			throw new PathException(StringFormatter.Format("Cannot add file ('{0}'). " + ex.Message, stargetPath), ex);
		}
	}

	protected override long CompressItem(FileItem ssource, FileItem starget, string ssourcePath, string stargetPath, long soffset, long slength)
	{
		throw new ZipException("Appending data to archive items is not supported.", ArchiveProblemType.InternalError);
	}

	protected override long ExtractItem(FileItem ssource, FileItem starget, string ssourcePath, string stargetPath, bool sreplace)
	{
		try
		{
			// Only a non-directory ZipItem is written out, and the return value of WriteItemToFile
			// becomes the result.
			if((ssource.Item as ZipItem) is ZipItem zi)
			{
				if(!zi.IsDirectory)
					return archive.WriteItemToFile(zi, stargetPath,
					               new ZipProgressChangedEventArgs(ArchiveOperation.Extract,
					                                               ArchiveOperationStep.FileDataBlockProcessed,
					                                               ssourcePath, stargetPath, zi.Length,
					                                               zi.LastWriteTime ?? DateTime.MinValue, 0,
					                                               this.State.TotalFiles, this.State.ProcessedFiles, this.State.ProcessedFiles,
					                                               this.State.TotalBytes, this.State.ProcessedBytes));
			}
			// This internal error is thrown inside the try, so it reaches the ZipException handler
			// below and is rethrown unchanged.
			throw new ZipException("Invalid item to extract.", ArchiveProblemType.InternalError);
		}
		catch (UnauthorizedAccessException ex)
		{
			throw new PathException(StringFormatter.Format("Cannot extract file ('{0}'). " + ex.Message, ssourcePath), ex);
		}
		catch (System.IO.IOException ex)
		{
			throw new PathException(StringFormatter.Format("Cannot extract file ('{0}'). " + ex.Message, ssourcePath), ex);
		}
		catch (ZipException ez)
		{
			// Corruption, password or CRC failures become a PathException naming the source path;
			// other archive errors propagate as they are.
			switch (ez.ProblemType)
			{
				case ArchiveProblemType.CorruptedArchive:
				case ArchiveProblemType.IncorrectPasswordOrCorruptedData:
				case ArchiveProblemType.CrcCheckFailed:
					throw new PathException(StringFormatter.Format("Cannot extract file ('{0}'). " + ez.Message, ssourcePath), ez);
				default:
					throw;
			}
		}
	}

	protected override long ExtractItem(FileItem ssource, FileItem starget, string ssourcePath, string stargetPath, long soffset, long slength)
	{
		throw new ZipException("Appending data from archive items is not supported.", ArchiveProblemType.InternalError);
	}

	protected override void CompleteExtraction(FileItem ssource, string stargetPath)
	{
		if ((ssource.Item as ZipItem) is ZipItem zi)
		{
			// Removes the extracted entry, passing true only when the current action is Deleting.
			this.archive.RemoveItem(zi, this.State.Action == TransferAction.Deleting);
			return;
		}
		throw new ZipException("Invalid item to extract.", ArchiveProblemType.InternalError);
	}

	protected override void ReportProblem(ProblemContext sproblem, FileItem ssource, FileItem starget)
	{
		// Without a subscriber, the problem keeps whatever reaction and name the engine already
		// set.
		if (!this.archive.HasProblemDetectedHandler)
			return;

		ZipException zipEx = sproblem.Error as ZipException;

		long srcLength;
		DateTime srcLastWriteTime;
		if (ssource == null)
		{
			// A missing source or target is reported as length -1 with DateTime.MinValue.
			srcLength = -1;
			srcLastWriteTime = DateTime.MinValue;
		}
		else
		{
			srcLength = ssource.Length;
			srcLastWriteTime = ssource.LastWriteTime ?? DateTime.MinValue;
		}

		long dstLength;
		DateTime dstLastWriteTime;
		if (starget == null)
		{
			dstLength = -1;
			dstLastWriteTime = DateTime.MinValue;
		}
		else
		{
			dstLength = starget.Length;
			dstLastWriteTime = starget.LastWriteTime ?? DateTime.MinValue;
		}

		var eargsUa =
			new ZipProblemDetectedEventArgs(zipEx, sproblem, ToArchiveOperation(this.State.Action), srcLength, srcLastWriteTime, dstLength,
			                                dstLastWriteTime, UseCustomSeparators ? PathSeparators : DefaultSeparators);

		// The handler runs synchronously through the archive's context, so its chosen Action and
		// NewName can be copied back into the problem right after.
		archive.RunOnContext(this.archive.OnProblemDetected, eargsUa);
		// The event's Action is cast directly to BatchProblemReactions.
		sproblem.Reaction = (BatchProblemReactions)eargsUa.Action;
		sproblem.NewName = eargsUa.NewName;
	}

	protected override void ReportProgress(TransferProgress sstep)
	{
		const int ssilentStep = 20;

		// The base engine is always notified, even when no archive handler exists or the step is
		// suppressed below.
		base.ReportProgress(sstep);

		long cTotal = 0;

		if (archive.HasProgressChangedHandler)
		{
			// Steps with the value ssilentStep are not forwarded to the archive's handler.
			if ((int)sstep == ssilentStep)
				return;

			switch ((Rebex.IO.Compression.ArchiveOperationStep)sstep)
			{
				case Rebex.IO.Compression.ArchiveOperationStep.FileProcessed:
				case Rebex.IO.Compression.ArchiveOperationStep.FileProcessingFailed:
				case Rebex.IO.Compression.ArchiveOperationStep.FileDeleted:
					// The archive's stream position is reported only for finished, failed or
					// deleted items; every other step reports 0.
					cTotal = this.archive.StreamPosition;
					break;
			}

			var eargsE = new ZipProgressChangedEventArgs(ToArchiveOperation(this.State.Action),
			                                             (Rebex.IO.Compression.ArchiveOperationStep)sstep,
			                                             this.State.ItemPath, this.State.TargetPath, this.State.SourceItem.Length,
			                                             this.State.SourceItem.LastWriteTime ?? DateTime.MinValue, cTotal,
			                                             this.State.TotalFiles, this.State.ProcessedFiles, this.State.ProcessedFiles, this.State.TotalBytes, this.State.ProcessedBytes);

			// Unlike problem reports, progress is posted asynchronously, so the engine does not
			// wait for the handler.
			this.archive.RunOnContextAsync(this.archive.OnProgressChanged, eargsE);
		}
	}

	protected override object UserState => null;

	protected override bool SupportsOverwrite => false;

	protected override bool IsReadOnly => false;

	protected override bool IsTransactional => false;

	/// <summary>
	/// The three Apply methods throw NotSupportedException for any value.
	/// </summary>
	protected override void ApplyMetadata(object svalue)
	{
		throw new NotSupportedException();
	}

	protected override void ApplyAttributes(object svalue)
	{
		throw new NotSupportedException();
	}

	protected override void ApplyTimestamps(object svalue)
	{
		throw new NotSupportedException();
	}


}
