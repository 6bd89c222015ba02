using System.Collections.Generic;
using System.IO;
using System.Text;
using Rebex.IO;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>Lists, writes and reads through an InnerFileSystem as a session does.</summary>
	internal static class FileSystemText
	{
		public static List<ItemInfo> List(this InnerFileSystem fs, string path)
		{
			var items = new List<ItemInfo>();
			EntryEnumerator e = fs.Open(path, "*");
			try
			{
				ItemInfo item;
				while ((item = e.NextItem()) != null) items.Add(item);
			}
			finally
			{
				e.Close(true);
			}
			return items;
		}

		public static void WriteFile(this InnerFileSystem fs, string path, string text)
		{
			FileHandle h = fs.Open(path, FileOpenMode.Create, FileAccessOptions.Write);
			byte[] data = Encoding.UTF8.GetBytes(text);
			h.Write(data, 0, data.Length);
			h.Close(true);
		}

		/// <summary>Reads the whole file a few bytes at a time, so a file takes several reads.</summary>
		public static string ReadFile(this InnerFileSystem fs, string path)
		{
			FileHandle h = fs.Open(path, FileOpenMode.Open, FileAccessOptions.Read);
			var ms = new MemoryStream();
			var buf = new byte[3];
			int n;
			while ((n = h.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
			h.Close(true);
			return Encoding.UTF8.GetString(ms.ToArray());
		}
	}
}
