/*
 * Runs the top-level ZipArchive class against System.IO.Compression's ZipFile reader and writer so
 * that each side checks the other's output. Each test works in its own temporary directory, which
 * the constructor creates and Dispose deletes with everything in it. Most tests write with one
 * implementation, close it, then reopen the archive with a fresh instance or with the framework
 * reader, so every check runs against what actually reached the file. Other tests check an
 * in-place edit of access time, password retry through the PasswordRequired event, and a failed
 * delete that leaves the archive intact.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Pritemex.Tests.Zip
{
	/// <summary>
	/// The ZIP archive's jobs through ZipArchive itself, checked against the framework's own ZIP
	/// reader and writer (System.IO.Compression) as an independent implementation of the format.
	/// </summary>
	public class ZipArchiveTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so the random GUID gives each test a
		/// separate folder and the fixed file names used below never collide.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zip-tests-" + Guid.NewGuid().ToString("N"));

		public ZipArchiveTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		[Fact]
		public void AddedFileIsReadBackByZipArchiveAndByAnotherZipReader()
		{
			byte[] data = new byte[100000];
			new Random(1).NextBytes(data);
			// Random bytes alone would not shrink, so every third byte (indices 0, 3, 6, …, 33334
			// of them) becomes 'a', making the CompressedLength check below meaningful.
			for (int i = 0; i < data.Length; i += 3)
				data[i] = (byte)'a';
			string source = Path.Combine(dir, "hello.txt");
			File.WriteAllBytes(source, data);
			string zip = Path.Combine(dir, "test.zip");

			// global:: selects the ZipArchive in the global namespace, since the using of
			// System.IO.Compression also brings a ZipArchive type into scope.
			using (var archive = new global::ZipArchive(zip))
				archive.AddFile(source);

			string extracted = Path.Combine(dir, "extracted.txt");
			using (var archive = new global::ZipArchive(zip))
				archive.Extract("hello.txt", extracted);
			Assert.Equal(data, File.ReadAllBytes(extracted));

			using (var other = ZipFile.OpenRead(zip))
			{
				var entry = Assert.Single(other.Entries);
				Assert.Equal("hello.txt", entry.FullName);
				Assert.True(entry.CompressedLength < data.Length);
				using (var stream = entry.Open())
				using (var copy = new MemoryStream())
				{
					stream.CopyTo(copy);
					Assert.Equal(data, copy.ToArray());
				}
			}
		}

		[Fact]
		public void TreeIsAddedExtractedAndShrunkAfterDelete()
		{
			string tree = Path.Combine(dir, "tree");
			Directory.CreateDirectory(Path.Combine(tree, "sub", "deep"));
			File.WriteAllText(Path.Combine(tree, "a.txt"), "alpha");
			File.WriteAllText(Path.Combine(tree, "sub", "b.log"), "beta beta");
			File.WriteAllText(Path.Combine(tree, "sub", "deep", "c.txt"), "gamma");
			string zip = Path.Combine(dir, "tree.zip");

			using (var archive = new global::ZipArchive(zip))
				archive.AddPath(tree);
			string target = Path.Combine(dir, "out");
			Directory.CreateDirectory(target);
			using (var archive = new global::ZipArchive(zip))
				archive.ExtractAll(target);
			// AddPath keeps the folder's own name as the entry prefix, so the files come back
			// under target/tree rather than directly in target.
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "tree", "a.txt")));
			Assert.Equal("gamma", File.ReadAllText(Path.Combine(target, "tree", "sub", "deep", "c.txt")));

			long before = new FileInfo(zip).Length;
			using (var archive = new global::ZipArchive(zip))
				archive.Delete18("tree/sub/b.log");
			// A smaller file shows that the deleted entry's data is gone from the archive, not
			// only from its directory.
			Assert.True(new FileInfo(zip).Length < before);
			using (var archive = new global::ZipArchive(zip))
			{
				// The archive is reopened so GetItem reads the rewritten central directory, where
				// a missing entry gives null.
				Assert.Null(archive.GetItem("tree/sub/b.log"));
				Assert.NotNull(archive.GetItem("tree/a.txt"));
			}
			using (var other = ZipFile.OpenRead(zip))
			{
				var entry = other.GetEntry("tree/sub/deep/c.txt");
				using (var reader = new StreamReader(entry.Open()))
					Assert.Equal("gamma", reader.ReadToEnd());
				Assert.Null(other.GetEntry("tree/sub/b.log"));
			}
		}

		[Fact]
		public void ArchiveWrittenByAnotherZipWriterIsExtracted()
		{
			string zip = Path.Combine(dir, "other.zip");
			// The index is cast to a byte, so the pattern 0 to 255 repeats ten times.
			byte[] stored = new byte[2560];
			for (int i = 0; i < stored.Length; i++)
				stored[i] = (byte)i;
			using (var other = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(other.CreateEntry("dir/x.txt", CompressionLevel.Optimal).Open()))
					writer.Write(string.Concat(System.Linq.Enumerable.Repeat("hello from another writer ", 100)));
				// The second entry uses NoCompression, so extraction must handle an entry written
				// differently from the optimally compressed one above it.
				using (var stream = other.CreateEntry("s.bin", CompressionLevel.NoCompression).Open())
					stream.Write(stored, 0, stored.Length);
			}

			string target = Path.Combine(dir, "out");
			Directory.CreateDirectory(target);
			using (var archive = new global::ZipArchive(zip))
				archive.ExtractAll(target);
			Assert.Equal(string.Concat(System.Linq.Enumerable.Repeat("hello from another writer ", 100)), File.ReadAllText(Path.Combine(target, "dir", "x.txt")));
			Assert.Equal(stored, File.ReadAllBytes(Path.Combine(target, "s.bin")));
		}

		[Fact]
		public void AccessTimeSetOnAnItemGoesToTheAccessSlotOfTheLocalHeader()
		{
			// One stored "a.txt" whose local and central headers both carry NTFS times
			// (modified, access, creation), as written by Python's zipfile.
			byte[] before = Convert.FromBase64String("UEsDBBQAAAAAAAAAIVCDFtyMAQAAAAEAAAAFACQAYS50eHQKACAAAAAAAAEAGAAAAAVpNsDVAQCANQzR39YBAEA+8GSh1AF4UEsBAhQDFAAAAAAAAAAhUIMW3IwBAAAAAQAAAAUAJAAAAAAAAAAAAIABAAAAAGEudHh0CgAgAAAAAAABABgAAAAFaTbA1QEAgDUM0d/WAQBAPvBkodQBUEsFBgAAAAABAAEAVwAAAEgAAAAAAA==");
			string zip = Path.Combine(dir, "times.zip");
			File.WriteAllBytes(zip, before);
			// ToFileTime treats this unspecified-kind value as local time, so the expected value
			// depends on the host's time zone in the same way as the written one does.
			var accessed = new DateTime(2022, 5, 5, 5, 5, 6);

			using (var archive = new global::ZipArchive(zip))
				archive["a.txt"].LastAccessTime = accessed;

			byte[] after = File.ReadAllBytes(zip);
			// The local header's modified time sits at offset 47, its access time at 55.
			Assert.Equal(BitConverter.ToInt64(before, 47), BitConverter.ToInt64(after, 47));
			Assert.Equal(accessed.ToFileTime(), BitConverter.ToInt64(after, 55));
		}

		[Fact]
		public void WrongPasswordIsAskedForAgainThePasswordRetryCountOfTimes()
		{
			string source = Path.Combine(dir, "secret.txt");
			File.WriteAllText(source, "alpha");
			string zip = Path.Combine(dir, "secret.zip");
			using (var archive = new global::ZipArchive(zip))
			{
				archive.Password = "right";
				archive.Encryption = Rebex.IO.Compression.EncryptionAlgorithm.Aes256;
				archive.AddFile(source);
			}

			int asked = 0;
			using (var archive = new global::ZipArchive(zip))
			{
				archive.Password = "wrong";
				// The handler keeps returning the same wrong password, so every retry fails and
				// the extraction ends in ZipException.
				archive.PasswordRequired += (sender, e) => { asked++; e.Password = "wrong"; };
				Assert.Throws<Rebex.IO.Compression.ZipException>(() => archive.Extract("secret.txt", Path.Combine(dir, "out.txt")));
			}
			// Two calls show the archive asked again a bounded number of times rather than once or
			// without end.
			Assert.Equal(2, asked);
		}

		[Fact]
		public void FailedDeleteLeavesTheArchiveAsItWas()
		{
			string source = Path.Combine(dir, "a.txt");
			File.WriteAllText(source, "alpha");
			string zip = Path.Combine(dir, "test.zip");
			using (var archive = new global::ZipArchive(zip))
				archive.AddFile(source);

			using (var archive = new global::ZipArchive(zip))
				Assert.Throws<Rebex.IO.Compression.ZipException>(() => archive.Delete2("nodir/x.txt"));

			using (var other = ZipFile.OpenRead(zip))
			using (var reader = new StreamReader(Assert.Single(other.Entries).Open()))
				Assert.Equal("alpha", reader.ReadToEnd());
		}
	}
}
