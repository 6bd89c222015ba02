using System;
using System.IO;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>A folder of its own under the temporary path, deleted with everything in it on Dispose.</summary>
	internal sealed class TempFolder : IDisposable
	{
		public readonly string Path;

		public TempFolder(string prefix)
		{
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
		}

		/// <summary>Creates the subfolder (and this folder) and returns its path.</summary>
		public string Folder(string name)
		{
			string path = System.IO.Path.Combine(Path, name);
			Directory.CreateDirectory(path);
			return path;
		}

		public void Dispose() => Directory.Delete(Path, true);
	}
}
