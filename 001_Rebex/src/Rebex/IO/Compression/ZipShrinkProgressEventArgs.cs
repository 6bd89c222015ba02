namespace Rebex.IO.Compression
{
	using System;
	using System.ComponentModel;


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.ShrinkProgressChanged"/> event of the 
	/// <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipShrinkProgressEventArgs : ProgressChangedEventArgs
	{
		ArchiveOperation _operation;
		long _currentItemLength;
		long _currentItemBytesProcessed;
		int _itemsTotal;
		int _itemsProcessed;
		long _bytesTotal;
		long _bytesProcessed;


		// --- PROPERTIES ----------------------------------------------------------------

		/// <summary>
		/// Gets the archive operation that triggered the event.
		/// </summary>
		/// <value>The archive operation that triggered the event.</value>
		public ArchiveOperation Operation
		{
			get { return _operation; }
		}


		/// <summary>
		/// Gets the total number of items (files and directories) to be processed.
		/// </summary>
		/// <value>The total number of items (files and directories) to be processed.</value>
		public int ItemsTotal
		{
			get { return _itemsTotal; }
		}


		/// <summary>
		/// Gets the number of items (files and directories) processed so far.
		/// </summary>
		/// <value>The number of items (files and directories) processed so far.</value>
		public int ItemsProcessed
		{
			get { return _itemsProcessed; }
		}



		/// <summary>
		/// Gets a number from 0 to 100 that represents the progress of the operation.
		/// </summary>
		/// <value>
		/// A number from 0 to 100 that represents the progress of the operation.
		/// </value>
		public new int ProgressPercentage
		{
			get { return ComputeProgressPercentage(_bytesProcessed, _bytesTotal); }
		}

			

		/// <summary>
		/// Gets a number from 0 to 100 that represents the progress of the current item.
		/// </summary>
		/// <value>
		/// A number from 0 to 100 that represents the progress of the current item.
		/// </value>
		public int CurrentItemProgressPercentage
		{
			get { return ComputeProgressPercentage(_currentItemBytesProcessed, _currentItemLength); }
		}


		// --- PRIVATE METHODS -----------------------------------------------------------

		private static int ComputeProgressPercentage(long processed, long total)
		{
			// An item with no known length, or a zero length, counts as already complete rather
			// than dividing by zero.
			if (total <= 0)
				return 100;

			// Multiplying as long before dividing keeps fractions of a percent; for example 250 of
			// 1000 bytes gives 25000 / 1000 = 25. The clamp keeps overshoot or negative counts
			// within 0..100.
			int percent = (int)(((100L * processed) / total));
			return Math.Min(100, Math.Max(0, percent));
		}


		// --- INTERNAL METHODS ----------------------------------------------------------

		internal void StartItem(long itemLength)
		{
			// Resets only the per-item counter; the overall byte total keeps accumulating across
			// items.
			_currentItemLength = itemLength;
			_currentItemBytesProcessed = 0;
		}


		internal bool AddItemBytes(long bytesProcessed, bool countAsNewItem)
		{
			// The percentages are only sampled when the caller asks for change tracking, so the
			// plain path skips the extra computation and always returns false.
			int initialPerc = countAsNewItem ? CurrentItemProgressPercentage : 0;
			// ProgressPercentage is computed from the byte counts, so it moves on a live instance
			// as well as in the snapshots Clone builds.
			int initialTotalPerc = countAsNewItem ? ProgressPercentage : 0;

			_currentItemBytesProcessed += bytesProcessed;
			_bytesProcessed += bytesProcessed;

			// True only when either the item or the overall percentage moved, which lets the
			// caller raise an event only on a visible change.
			return countAsNewItem ? (initialPerc != CurrentItemProgressPercentage || initialTotalPerc != ProgressPercentage) : false;
		}

		internal void CompleteItem(long bytesProcessed)
		{
			_itemsProcessed++;

			_currentItemBytesProcessed += bytesProcessed;
			_bytesProcessed += bytesProcessed;
		}

		// --- CONSTRUCTORS --------------------------------------------------------------

		internal ZipShrinkProgressEventArgs(
			ArchiveOperation operation,
			int itemsTotal, long bytesTotal)
			: base(0, null)
		{
			_operation = operation; 
			_itemsTotal = itemsTotal;
			_bytesTotal = bytesTotal;
		}

		private ZipShrinkProgressEventArgs(
			ArchiveOperation operation,
			long currentItemLength, long currentItemBytesProcessed,
			int itemsTotal, int itemsProcessed,
			long bytesTotal, long bytesProcessed)
			: base(ComputeProgressPercentage(bytesProcessed, bytesTotal), null)
		{
			_operation = operation; 
			_currentItemLength = currentItemLength;
			_currentItemBytesProcessed = currentItemBytesProcessed;
			_itemsTotal = itemsTotal;
			_itemsProcessed = itemsProcessed;
			_bytesTotal = bytesTotal;
			_bytesProcessed = bytesProcessed;
		}


		/// <summary>
		/// Hands out a snapshot with the percentage computed from the current byte counts, so
		/// handlers never see the counters mutate afterwards.
		/// </summary>
		internal ZipShrinkProgressEventArgs Clone()
		{
			return new ZipShrinkProgressEventArgs(_operation,
				_currentItemLength, _currentItemBytesProcessed,
				_itemsTotal, _itemsProcessed,
				_bytesTotal, _bytesProcessed);
		}
	}
}
