using System;
using System.IO;
using Rebex.IO.Compression;

internal static partial class ArgumentFormatter
{
	/// <summary>
	/// Creates the directory and any missing parent.
	/// </summary>
	internal static void CreateDirectory(string path)
	{
		Directory.CreateDirectory(path);
	}

	/// <summary>
	/// Creates (or overwrites) the file for writing; a failure comes back as the caller's error.
	/// </summary>
	internal static Stream OpenOutputFile(string path, Func<string, Exception, Exception> error)
	{
		return OpenFile(path, FileMode.Create, FileAccess.Write, FileShare.None, error);
	}

	/// <summary>
	/// Opens the file; a failure comes back as the caller's error.
	/// </summary>
	internal static Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, Func<string, Exception, Exception> error)
	{
		try
		{
			return OpenFile(path, mode, access, share);
		}
		catch (IOException ex)
		{
			throw error(StringFormatter.Format("Cannot open file '{0}'.", new object[] { path }), ex);
		}
		catch (UnauthorizedAccessException ex)
		{
			throw error(StringFormatter.Format("Cannot open file '{0}'.", new object[] { path }), ex);
		}
	}

	/// <summary>
	/// Gives an extracted file the times of its archive item: none with None, the last write time
	/// with the others, and with All also the creation and last access times.
	/// </summary>
	internal static void SetFileTimes(string path, ZipItem item, CodePage mode)
	{
		if (mode == CodePage.None)
			return;
		if (item.LastWriteTime.HasValue)
			File.SetLastWriteTime(path, item.LastWriteTime.Value);
		if (mode != CodePage.All)
			return;
		if (item.CreationTime.HasValue)
			File.SetCreationTime(path, item.CreationTime.Value);
		if (item.LastAccessTime.HasValue)
			File.SetLastAccessTime(path, item.LastAccessTime.Value);
	}

	internal static string GetFullPath(string path)
	{
		return Path.GetFullPath(path);
	}

	/// <summary>
	/// The path of the file behind a stream, or null for a stream that is no file.
	/// </summary>
	internal static string GetStreamPath(Stream stream)
	{
		FileStream file = stream as FileStream;
		return file == null ? null : file.Name;
	}

	internal static Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
	{
		return new FileStream(path, mode, access, share);
	}

	internal static bool FileExists(string path)
	{
		return File.Exists(path);
	}

	/// <summary>
	/// The next name to try for a file whose name is taken: name[1].ext, then name[2].ext and so on.
	/// </summary>
	internal static string CreateUniqueName(string fileName)
	{
		string extension = Path.GetExtension(fileName);
		string name = fileName.Substring(0, fileName.Length - extension.Length);
		int number = 0;
		int open = name.LastIndexOf('[');
		if (open >= 0 && name.EndsWith("]") && int.TryParse(name.Substring(open + 1, name.Length - open - 2), out number))
			name = name.Substring(0, open);
		else
			number = 0;
		return StringFormatter.Format("{0}[{1}]{2}", new object[] { name, number + 1, extension });
	}

	internal static ArgumentException CreateException(string format, object[] args)
	{
		return new ArgumentException(StringFormatter.Format(format, args));
	}
}
