using System;
using System.Security;
using Rebex.Resources;

namespace Rebex.IO.Compression
{
	/// <summary>Represents a result of the inspected operation.</summary>
	[Serializable]
	public class ArchiveOperationResult
	{
		private int _affected;
		private long _compressedLength;
		private long _uncompressedLength;

		/// <summary>Total number of inspected files.</summary>
		public int FilesAffected
		{
			get => _affected;
			internal set => _affected = value;
		}

		/// <summary>Total size of inspected files in compressed archive.</summary>
		public long FilesCompressedLength
		{
			get => _compressedLength;
			internal set => _compressedLength = value;
		}

		/// <summary>Total size of files after they are extracted to disk.</summary>
		public long FilesUncompressedLength
		{
			get => _uncompressedLength;
			internal set => _uncompressedLength = value;
		}

		/// <summary>
		/// Adds another result's counts and sizes into this one; the sums are unchecked, so a total
		/// past int or long range wraps instead of throwing.
		/// </summary>
		internal void Accumulate(ArchiveOperationResult result)
		{
			_affected += result.FilesAffected;
			_compressedLength += result.FilesCompressedLength;
			_uncompressedLength += result.FilesUncompressedLength;
		}
	}
}
