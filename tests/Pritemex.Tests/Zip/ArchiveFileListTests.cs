using System;
using Xunit;

namespace Pritemex.Tests.Zip
{
	/// <summary>
	/// ArchiveFileList's checks on the paths given to an archive operation.
	/// </summary>
	public class ArchiveFileListTests
	{
		[Fact]
		public void RejectsWildcardsAndPathsWhoseFileNamesClash()
		{
			var list = new ArchiveFileList(new[] { "data/report.txt", "logs/" });

			Assert.Throws<ArgumentException>(() => list.Add("data/*.txt"));
			// File names clash regardless of directory and case, and the directory entry "logs/"
			// clashes with "old/logs".
			Assert.Throws<InvalidOperationException>(() => list.Add("other/REPORT.TXT"));
			Assert.Throws<InvalidOperationException>(() => list.Add("old/logs"));
			list.Add("data/summary.txt");
			// Refused paths are not added, and the accepted ones keep their order.
			Assert.Equal(new[] { "data/report.txt", "logs/", "data/summary.txt" }, list.Files);
		}
	}
}
