namespace Rebex.IO.Compression
{
	using System;
	using System.ComponentModel;


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.ProgressChanged"/> event of the 
	/// <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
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


		// --- PROPERTIES --------------------------------------------------------------
		/// <summary>
		/// Gets the archive operation that triggered the event.
		/// </summary>
		/// <value>The archive operation that triggered the event.</value>
		public ArchiveOperation Operation
		{
			get { return _operation; }
		}


		/// <summary>
		/// Gets the operation step that triggered the event.
		/// </summary>
		/// <value>The operation step that triggered the event.</value>
		public ArchiveOperationStep OperationStep
		{
			get { return _step; }
		}


		/// <summary>
		/// Gets the archive item path of current item.
		/// </summary>
		/// <value>
		/// The archive item path of current item.
		/// </value>
		public string ArchiveItemPath
		{
			get { return _archiveItemPath; }
		}


		/// <summary>
		/// Gets the external item path of current item.
		/// </summary>
		/// <value>
		/// The external (file-system) path of current item.
		/// </value>
		public string ExternalItemPath
		{
			get { return _externalItemPath; }
		}


		/// <summary>
		/// Gets the number of bytes processed in the current file so far.
		/// </summary>
		/// <value>
		/// The number of bytes processed in the current file so far.
		/// </value>
		public long CurrentFileBytesProcessed
		{
			get { return _currentFileBytesProcessed; }
		}


		/// <summary>
		/// Gets the total length of the current file in bytes.
		/// </summary>
		/// <value>
		/// The total length of the current file in bytes.
		/// </value>
		public long CurrentFileLength
		{
			get { return _currentFileLength; }
		}


		/// <summary>
		/// Gets the last write time of the current file before it is archived.
		/// </summary>
		/// <value>
		/// The last write time of the current file before it is archived or
		/// <see langword="null"/> if the time is not known.
		/// </value>
		public DateTime? CurrentFileLastWriteTime
		{
			get { return _currentFileLastWriteTime; }
		}


		/// <summary>
		/// Gets the number of files involved in the operation.
		/// </summary>
		/// <value>
		/// The number of files involved in the operation.
		/// </value>
		public int FilesTotal
		{
			get { return _filesTotal; }
		}


		/// <summary>
		/// Gets the number of files processed so far in the operation.
		/// </summary>
		/// <value>
		/// The number of files processed so far in the operation.
		/// </value>
		public int FilesProcessed
		{
			get { return _filesProcessed; }
		}


		/// <summary>
		/// Gets the number of files processed so far successfully in the operation.
		/// </summary>
		/// <value>
		/// The number of files processed so far successfully in the operation.
		/// </value>
		public int FilesProcessedSuccessfully
		{
			get { return _filesProcessedSuccessfully; }
		}


		/// <summary>
		/// Gets the total number of bytes to be processed.
		/// </summary>
		/// <value>
		/// The total number of bytes to be processed.
		/// </value>
		public long BytesTotal
		{
			get { return _bytesTotal; }
		}



		/// <summary>
		/// Gets the total number of bytes processed so far.
		/// </summary>
		/// <value>
		/// The total number of bytes processed so far.
		/// </value>
		public long BytesProcessed
		{
			get { return _bytesProcessed; }
		}
		

		/// <summary>
		/// Gets a number from 0 to 100 that represents the progress of the current file.
		/// </summary>
		/// <value>
		/// A number from 0 to 100 that represents the progress of the current file.
		/// </value>
		[EditorBrowsable(EditorBrowsableState.Never)] 
		[Browsable(false)] 
		[Obsolete("The CurrentFileProcessedPercentage property has been deprecated and will be removed. Use CurrentFileProgressPercentage property instead.", true)]
		public int CurrentFileProcessedPercentage
		{
			get { return CurrentFileProgressPercentage; }
		}

		/// <summary>
		/// Gets a number from 0 to 100 that represents the progress of the current file.
		/// </summary>
		/// <value>
		/// A number from 0 to 100 that represents the progress of the current file.
		/// </value>
		public int CurrentFileProgressPercentage
		{
			get { return ComputeProgressPercentage(_operation, _step, _currentFileBytesProcessed, _currentFileLength); }
		}


		/// <summary>
		/// Gets a number from 0 to 100 that represents the progress of the operation.
		/// </summary>
		/// <value>
		/// A number from 0 to 100 that represents the progress of the operation.
		/// </value>
		[Browsable(false)] 
		[EditorBrowsable(EditorBrowsableState.Never)] 
		[Obsolete("The ProcessedPercentage property has been deprecated and will be removed. Use ProgressPercentage property instead.", true)]
		public int ProcessedPercentage
		{
			get { return ProgressPercentage; }
		}

		/// <summary>
		/// Gets a number from 0 to 100 that represents the progress of the operation.
		/// </summary>
		/// <value>
		/// A number from 0 to 100 that represents the progress of the operation.
		/// </value>
		public new int ProgressPercentage
		{
			get { return base.ProgressPercentage; }
		}


		// --- PRIVATE METHODS -----------------------------------------------------------

		private static int ComputeProgressPercentage(ArchiveOperation operation, ArchiveOperationStep step, 
			int filesProcessed, int filesTotal,
			long bytesProcessed, long bytesTotal)
		{
			// Listing items carries no byte totals, so progress is measured by item count only.
			if (operation == ArchiveOperation.GetItems)
				return ComputeProgressPercentage(operation, step, filesProcessed, filesTotal);

			// Byte counts are preferred when known; otherwise file counts are used, and a zero
			// file total falls through to the step-based rules.
			if (bytesTotal > 0)
				return ComputeProgressPercentage(operation, step, bytesProcessed, bytesTotal);

			return ComputeProgressPercentage(operation, step, filesProcessed, filesTotal);
		}

		private static int ComputeProgressPercentage(ArchiveOperation operation, ArchiveOperationStep step, 
			long processed, long total)
		{
			// During validation the hierarchy and file steps report a full bar regardless of
			// counts.
			if (operation == ArchiveOperation.Validate
				&& step >= ArchiveOperationStep.HierarchyRetrieved
				&& step <= ArchiveOperationStep.FileProcessing)
			{
				return 100;
			}

			if (total > 0)
			{
				int percent = (int)(((100L * processed) / total));
				return Math.Min(100, Math.Max(0, percent));
			}
			else if ((step >= ArchiveOperationStep.HierarchyRetrieving && step <= ArchiveOperationStep.FileProcessing)
				|| (step >= ArchiveOperationStep.ArchiveSaving && step <= ArchiveOperationStep.ArchiveSaved))
			{
				return 0;
			}
			else if (total >= 0)
			{
				return 100;
			}
			else 
			{
				return 0;
			}
		}


		// --- INTERNAL METHODS ----------------------------------------------------------

		internal bool AddFileBytes(long bytesProcessed, bool trackProgressChange)
		{
			_bytesProcessed += bytesProcessed;

			// The percentage is read before the byte counter is updated, so the comparison shows
			// whether this block changed the visible current-file progress.
			if (trackProgressChange)
			{
				int initPerc = CurrentFileProgressPercentage;
				_currentFileBytesProcessed += bytesProcessed;

				return initPerc != CurrentFileProgressPercentage;
			}
			else
			{
				_currentFileBytesProcessed += bytesProcessed;
				return false;
			}
		}


		// --- CONSTRUCTORS --------------------------------------------------------------

		internal ZipProgressChangedEventArgs(ArchiveOperation operation, ArchiveOperationStep step, string archiveItemPath, string externalItemPath, 
			long currentFileLength, DateTime? currentFileLastWriteTime, long currentFileBytesProcessed,
			int filesTotal, int filesProcessed, int filesProcessedSuccessfully,
			long bytesTotal, long bytesProcessed)
			: base(ComputeProgressPercentage(operation, step, filesProcessed, filesTotal, bytesProcessed, bytesTotal), null)
		{
			_operation = operation; 
			_step = step; 
			_externalItemPath = externalItemPath;
			_currentFileLength = currentFileLength; 
			_currentFileLastWriteTime = currentFileLastWriteTime;
			_filesTotal = filesTotal;
			_filesProcessed = filesProcessed;
			_filesProcessedSuccessfully = filesProcessedSuccessfully;
			_bytesTotal = bytesTotal;
			_bytesProcessed = bytesProcessed;
			_currentFileBytesProcessed = currentFileBytesProcessed;

			// DateTime.MinValue is treated as an unknown time and exposed as null.
			if (_currentFileLastWriteTime.HasValue && _currentFileLastWriteTime.Value == DateTime.MinValue)
				_currentFileLastWriteTime = null;

			// Paths are normalised to start with a separator: "./a" and ".\a" lose their first two
			// characters, "a" becomes separator + "a", and an empty path or "." becomes the bare
			// separator. A null path stays null.
			if (archiveItemPath != null && archiveItemPath.Length > 0 && archiveItemPath != ".")
			{
				if (archiveItemPath.StartsWith("./", StringComparison.Ordinal)
					|| archiveItemPath.StartsWith(".\\", StringComparison.Ordinal))
				{
					_archiveItemPath = archiveItemPath.Remove(0, 2);
				}
				else if (archiveItemPath[0] != '/' && archiveItemPath[0] != '\\')
					_archiveItemPath = ArgumentValidator.PathSeparator + archiveItemPath;
				else
					_archiveItemPath = archiveItemPath;
			}
			else if (archiveItemPath != null)
				_archiveItemPath = ArgumentValidator.PathSeparator.ToString();
		}

		/// <summary>
		/// Copies every field but takes a freshly computed percentage, since the base value cannot
		/// be changed after construction.
		/// </summary>
		private ZipProgressChangedEventArgs(ZipProgressChangedEventArgs prev, int progressPercentage)
			: base(progressPercentage, null)
		{
			_operation = prev._operation;
			_step = prev._step;
			_archiveItemPath = prev._archiveItemPath;
			_externalItemPath = prev._externalItemPath;
			_currentFileLength = prev._currentFileLength;
			_currentFileLastWriteTime = prev._currentFileLastWriteTime;
			_filesTotal = prev._filesTotal;
			_filesProcessed = prev._filesProcessed;
			_filesProcessedSuccessfully = prev._filesProcessedSuccessfully;
			_bytesTotal = prev._bytesTotal;
			_bytesProcessed = prev._bytesProcessed;
			_currentFileBytesProcessed = prev._currentFileBytesProcessed;
		}


		internal ZipProgressChangedEventArgs CloneWithProgress()
		{
			return new ZipProgressChangedEventArgs(this, ComputeProgressPercentage(_operation, _step, _filesProcessed, _filesTotal, _bytesProcessed, _bytesTotal));
		}


		internal static ZipProgressChangedEventArgs CreateDataBlockProgress(ArchiveOperation operation, 
			string archiveItemPath, string externalItemPath,
			long fileLength, DateTime? fileLastWriteTime)
		{
			// Data-block progress starts at zero bytes processed for the current file.
			return CreateProgress(operation, ArchiveOperationStep.FileDataBlockProcessed,
				archiveItemPath, externalItemPath,
				fileLength, fileLastWriteTime, 0);
		}

		internal static ZipProgressChangedEventArgs CreateProgress(ArchiveOperation operation, 
			ArchiveOperationStep step,
			string archiveItemPath, string externalItemPath,
			long fileLength, DateTime? fileLastWriteTime, long currentFileBytesProcessed)
		{
			// A progress object for a single file counts it as processed when it is finished or
			// skipped, but as successful only when it is finished; the totals are one file and
			// that file's length.
			int filesProcessed = (step == ArchiveOperationStep.FileProcessed || step == ArchiveOperationStep.FileSkipped) ? 1 : 0;
			int filesProcessedSuccessfully = (step == ArchiveOperationStep.FileProcessed) ? 1 : 0;

			return new ZipProgressChangedEventArgs(operation, step, archiveItemPath, externalItemPath,
				fileLength, fileLastWriteTime, currentFileBytesProcessed,
				1, filesProcessed, filesProcessedSuccessfully,
				fileLength,	currentFileBytesProcessed);
		}
	}
}
