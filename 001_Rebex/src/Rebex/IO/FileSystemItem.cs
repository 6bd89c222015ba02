using System;

namespace Rebex.IO
{
	/// <summary>
	/// A file, directory or link, on a local drive or in an archive.
	/// </summary>
	public abstract class FileSystemItem
	{
		public abstract string Name { get; }

		public abstract string Path { get; }

		public abstract bool IsFile { get; }

		public abstract bool IsDirectory { get; }

		public abstract bool IsLink { get; }

		public abstract long Length { get; }

		/// <summary>
		/// Null when the item reports no such time.
		/// </summary>
		public DateTime? LastWriteTime => GetLastWriteTime();

		public DateTime? LastAccessTime => GetLastAccessTime();

		public DateTime? CreationTime => GetCreationTime();

		protected abstract DateTime? GetLastWriteTime();

		protected abstract DateTime? GetLastAccessTime();

		protected abstract DateTime? GetCreationTime();

		public override string ToString() => Path;
	}
}
