/*
 * Wraps a local path in a DirectoryInfo or FileInfo and answers the FileSystemItem queries from
 * it. The kind is chosen once, at construction; an item that does not exist reports zero length,
 * no times and no link.
 */
using System;
using System.IO;

namespace Rebex.IO
{
	/// <summary>
	/// A file or directory on a local drive. An item that does not exist reports no times.
	/// </summary>
	public class LocalItem : FileSystemItem
	{
		private readonly FileSystemInfo info;

		public LocalItem(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			// Only an existing directory gets DirectoryInfo; any other path, existing file or not,
			// gets FileInfo.
			info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
		}

		public bool Exists => info.Exists;

		public FileAttributes Attributes => info.Attributes;

		public override string Name => info.Name;

		public override string Path => info.FullName;

		public override bool IsFile => info is FileInfo && info.Exists;

		public override bool IsDirectory => info is DirectoryInfo;

		public override bool IsLink => info.Exists && info.LinkTarget != null;

		/// <summary>
		/// Zero for a directory or missing file; the cast is reached only when IsFile holds.
		/// </summary>
		public override long Length => IsFile ? ((FileInfo)info).Length : 0;

		protected override DateTime? GetLastWriteTime() => info.Exists ? info.LastWriteTime : (DateTime?)null;

		protected override DateTime? GetLastAccessTime() => info.Exists ? info.LastAccessTime : (DateTime?)null;

		protected override DateTime? GetCreationTime() => info.Exists ? info.CreationTime : (DateTime?)null;

		/// <summary>
		/// The CRC-32 of the file's content.
		/// </summary>
		public long ComputeCrc32()
		{
			Crc32 crc = new Crc32();
			// The stream is closed before the checksum is read.
			using (Stream stream = File.OpenRead(info.FullName))
				crc.AppendStream(stream);
			return crc.Checksum;
		}

		public void Delete()
		{
			info.Delete();
		}
	}
}
