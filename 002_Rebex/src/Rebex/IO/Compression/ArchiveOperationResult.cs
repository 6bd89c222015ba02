using System;

namespace Rebex.IO.Compression
{
	/// <summary>
	/// Totals for one archive operation. Setters are internal, so only the library fills them in.
	/// </summary>
	[Serializable]
	public class ArchiveOperationResult
	{
		private int _affected;

		private long _compressedLength;

		private long _uncompressedLength;

		/// <summary>
		/// The number of files affected by the action.
		/// </summary>
		public int FilesAffected
		{
			get { return _affected; }
			internal set { _affected = value; }
		}

		/// <summary>
		/// The size of files affected by the action in compressed format.
		/// </summary>
		public long FilesCompressedLength
		{
			get { return _compressedLength; }
			internal set { _compressedLength = value; }
		}

		/// <summary>
		/// The size of files affected by the action in uncompressed format.
		/// </summary>
		public long FilesUncompressedLength
		{
			get { return _uncompressedLength; }
			internal set { _uncompressedLength = value; }
		}

		/// <summary>
		/// Adds another result's counts into this one; the argument is left unchanged. A file count
		/// of 3 plus 2 gives 5.
		/// </summary>
		internal void Accumulate(ArchiveOperationResult result)
		{
			_affected += result.FilesAffected;
			_compressedLength += result.FilesCompressedLength;
			_uncompressedLength += result.FilesUncompressedLength;
		}
	}
}
