/*
 * Creates and extracts archives of files with DeflateEntryWriter and InflateEntryReader.
 * WriteArchive walks a FileSet and skips non-files. It opens the output only when the first file
 * appears, adds each later file as a new entry, and closes the writer even if a copy fails.
 * ExtractArchive reads the entries in order and names unnamed ones after the archive. It refuses
 * paths that leave the target folder, creates missing subfolders and writes each entry to its own
 * file.
 */
using System;
using System.IO;
using Rebex.IO;
using Rebex.IO.Compression;

internal class ZipArchiver
{
    private int _level;
    private byte[] _props;

    /// <summary>
    /// Allocates 4096 bytes into _props on first access and returns that same array afterwards.
    /// </summary>
    private byte[] buffer
    {
        get { return _props ?? (_props = new byte[4096]); }
    }

    public ZipArchiver()
    {
        ArgumentValidator.TakeAction();
        this._level = 6;
    }

    public int CompressionLevel
    {
        get { return _level; }
        set
        {
            if ((value < 0) || (value > 9))
            {
                throw ArgumentHelper.ArgumentOutOfRange("value", value,
                                                       "Invalid compression level. Possible values are 0-9.");
            }
            _level = value;
        }
    }

    public void AddEntry(string sourcePath, TransferMode mode, string archivePath)
    {
        // Builds a file set from sourcePath and mode with default settings, then writes it as one
        // archive.
        ZipOperationTask setOperation = new ZipOperationTask(ArchiveSettings.CreateDefault(), sourcePath, mode,
                                                              ArchiveOperation.Add, false);
        WriteArchive(setOperation.Set, archivePath);
    }

    public void WriteArchive(FileSet set, string archivePath)
    {
        DateTime? lastWriteTime = default(DateTime?);
        string contentItemPath = default(string);

        if (set == null)
        {
            throw new ArgumentNullException("set", "Set cannot be null.");
        }

        if (archivePath == null)
        {
            throw new ArgumentNullException("archivePath", "Path cannot be null.");
        }

        if (archivePath.Length == 0)
        {
            throw new ArgumentException("Path cannot be empty.", "archivePath");
        }

        DeflateEntryWriter zipWriter = null;

        try
        {
            foreach (var item in set.EnumerateItems())
            {
                if (!item.IsFile)
                {
                    continue;
                }

                string entryPath = item.Path;

                lastWriteTime = item.LastWriteTime;
                contentItemPath = null;

                // The archive file is opened only for the first file, so a set with no files opens
                // no output.
                if (zipWriter == null)
                {
                    zipWriter = new DeflateEntryWriter(PathNormalizer.OpenOutputFile(archivePath, new PathNormalizer.ExceptionFactory(CreateException)), CompressionSettings.Mode1,
                                                  this.CompressionLevel, entryPath, lastWriteTime, contentItemPath);
                }
                else
                {
                    zipWriter.OpenEntry(entryPath, lastWriteTime, contentItemPath);
                }

                using (Stream source = PathNormalizer.OpenFile(item.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, new PathNormalizer.ExceptionFactory(CreateException)))
                {
                    source.CopyTo(zipWriter);
                }
            }
        }
        finally
        {
            if (zipWriter != null)
            {
                // Runs on success and on failure, so a partly written archive is still closed.
                zipWriter.Close();
            }
        }
    }

    public void ExtractArchive(string archivePath, string outputFolder)
    {
        if (archivePath == null)
        {
            throw new ArgumentNullException("archivePath", "Path cannot be null.");
        }

        if (archivePath.Length == 0)
        {
            throw new ArgumentException("Path cannot be empty.", "archivePath");
        }

        if (outputFolder == null)
        {
            throw new ArgumentNullException("outputFolder", "Path cannot be null.");
        }

        if (outputFolder.Length == 0)
        {
            throw new ArgumentException("Path cannot be empty.", "outputFolder");
        }

        if (!PathNormalizer.DirectoryExists(outputFolder))
        {
            throw new ArchiveException(StringFormatter.Format("Could not find target directory ('{0}').", new object[] { outputFolder }));
        }

        using (InflateEntryReader reader = new InflateEntryReader(PathNormalizer.OpenFile(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, new PathNormalizer.ExceptionFactory(CreateException)),
                                            CompressionSettings.Mode0))
        {
            while (reader.ReadEntryHeader())
            {
                string entryPath = reader.FileName;

                // An unnamed entry takes the archive's file name, so backup.dat gives backup; if
                // that is empty too, "-" is used.
                if (string.IsNullOrEmpty(entryPath))
                {
                    entryPath = Path.GetFileNameWithoutExtension(archivePath);
                }
                if (string.IsNullOrEmpty(entryPath))
                {
                    entryPath = "-";
                }
                // Path.Combine returns a rooted entry path unchanged, so absolute names are caught
                // by the check below, as are ".." segments.
                string outFile = Path.Combine(outputFolder, entryPath);
                if (!IsWithinFolder(outputFolder, outFile))
                {
                    throw new ArchiveException(StringFormatter.Format("Entry path points outside the target directory ('{0}').", new object[] { entryPath }));
                }
                string outFileDir = Path.GetDirectoryName(outFile);

                if (!PathNormalizer.DirectoryExists(outFileDir))
                {
                    PathNormalizer.CreateDirectory(outFileDir);
                }

                using (Stream target = PathNormalizer.OpenOutputFile(outFile, new PathNormalizer.ExceptionFactory(CreateException)))
                {
                    reader.CopyTo(target);
                }
            }
        }
    }

    private static ArchiveException CreateException(string message, Exception innerException)
    {
        // Passed to PathNormalizer so its failures surface as ArchiveException, with the original
        // as the inner exception.
        return new ArchiveException(message, innerException);
    }

    private static bool IsWithinFolder(string folder, string path)
    {
        // Path.GetRelativePath gives ".." or a leading "../" for targets outside the folder, and
        // an absolute path when the two lie on different roots; all of these are rejected, so
        // folder out with entry ../x gives "../x" and fails.
        string relative = Path.GetRelativePath(Path.GetFullPath(folder), Path.GetFullPath(path));
        return relative != ".."
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(relative);
    }

}
