using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Compresses files into archives and extracts files from archives.
/// </summary>
internal class ArchiveCompressor
{
    /// <summary>
    /// Level handed to each ArchiveWriter; the setter keeps it within 0-9.
    /// </summary>
    private int compressionLevel;
    private byte[] sharedBuffer;
    private byte[] SharedBuffer => sharedBuffer ?? (sharedBuffer = new byte[4096]);

    /// <summary>
    /// Creates an instance of the <see cref="ArchiveCompressor"/> class.
    /// </summary>
    public ArchiveCompressor()
    {
        ArgumentValidator.Enter();
        // Matches the documented default of 6 for CompressionLevel.
        compressionLevel = 6;
    }
    
    /// <summary>
    /// Gets or sets compression level to use when compressing archives.
    /// </summary>
    /// <value>Compression level for the Deflate compression algorithm. The default is 6.</value>
    /// <exception cref="System.ArgumentOutOfRangeException">Compression level is not in the range 0-9.</exception>
    public int CompressionLevel
    {
        get { return compressionLevel; }
        set
        {
            // Argument validation
            if (value < 0 || value > 9)
                throw ArgumentChecks.CreateArgumentOutOfRangeException("value", value, "Invalid compression level. Possible values are 0-9.");

            compressionLevel = value;
        }
    }

    /// <summary>
    /// Compresses files from specified folder to a new archive.
    /// </summary>
    /// <param name="sourcePath">Folder containing files to compress.</param>
    /// <param name="setting">Compression settings.</param>
    /// <param name="archivePath">Path of archive to create.</param>
    public void AddFile(string sourcePath, ArchiveMode setting, string archivePath)
    {
        var settings = new ArchiveOperationContext(ArchiveOptions.CreateDefault(), sourcePath, setting, Rebex.IO.Compression.ArchiveOperation.Add, false);
        SaveSet(settings.Set, archivePath);
    }
    
    /// <summary>
    /// Compresses files from specified source to a new archive.
    /// </summary>
    /// <param name="set">Files to compress.</param>
    /// <param name="archivePath">Path of archive to create.</param>
    public void SaveSet(FileSet set, string archivePath)
    {
        if (set == null) throw new ArgumentNullException("set", "Set cannot be null.");
        if (archivePath == null) throw new ArgumentNullException("archivePath", "Path cannot be null.");
        if (archivePath.Length == 0) throw new ArgumentException("Path cannot be empty.", "archivePath");

        ArchiveWriter writer = null;
        
        try
        {
            foreach (Rebex.IO.LocalItem item in set.EnumerateItems())
            {
                if (item.IsFile)
                {
                    string subPath = item.Path;
                    DateTime? lastModificationTimestamp = item.LastWriteTime;
                    string comment = null;
                    // The writer, and so the archive file, is created only on the first file item.
                    // A set with no files leaves no archive on disk.
                    if (writer == null)
                        writer = new ArchiveWriter(ArgumentFormatter.OpenOutputFile(archivePath, HandleException), ArchiveEncoding.Compress, CompressionLevel, subPath, lastModificationTimestamp, comment);
                    else
                        writer.OpenEntry(subPath, lastModificationTimestamp, comment);

                    // The source is opened only after its entry is opened, so the bytes copied
                    // below land in that entry.
                    using (var fs = ArgumentFormatter.OpenFile(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read, HandleException))
                    {
                        fs.CopyTo(writer);
                    }
                }
            }
        }
        finally
        {
            // Runs even when enumeration or a copy throws, so the output file is released. It is
            // skipped when no file item was seen, since nothing was opened.
            if (writer != null) writer.Close();
        }
    }

    /// <summary>
    /// Extracts files from specified archive to a destination path.
    /// </summary>
    /// <param name="archivePath">Archive to extract files from.</param>
    /// <param name="outputFolder">Destination folder to save files to.</param>
    public void ExtractArchive(string archivePath, string outputFolder)
    {
        if (archivePath == null) throw new ArgumentNullException("archivePath", "Path cannot be null.");
        if (archivePath.Length == 0) throw new ArgumentException("Path cannot be empty.", "archivePath");
        if (outputFolder == null) throw new ArgumentNullException("outputFolder", "Path cannot be null.");
        if (outputFolder.Length == 0) throw new ArgumentException("Path cannot be empty.", "outputFolder");
        if (!ArgumentFormatter.DirectoryExists(outputFolder))
            throw new ArchiveException(StringFormatter.Format("Could not find target directory ('{0}').", outputFolder));

        string rootPath = Path.GetFullPath(outputFolder);
        // The trailing separator makes the prefix check match whole folder names. For example,
        // "C:\out\" does not prefix "C:\outside\a.txt", while "C:\out" would.
        if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            rootPath += Path.DirectorySeparatorChar;

        using (ArchiveReader reader = new ArchiveReader(ArgumentFormatter.OpenFile(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, HandleException), ArchiveEncoding.Decompress))
        {
            while (reader.ReadHeader())
            {
                string name = reader.FileName;
                // Entries without a name take the archive's file name without extension, e.g.
                // "data.gz" gives "data". If that is empty as well, "-" is used.
                if (string.IsNullOrEmpty(name))
                    name = Path.GetFileNameWithoutExtension(archivePath);
                if (string.IsNullOrEmpty(name))
                    name = "-";

                // GetFullPath resolves ".." segments first, so a name like "..\x" ends up outside
                // rootPath and is rejected before anything is written.
                string outputPath = Path.GetFullPath(Path.Combine(outputFolder, name));
                if (!outputPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                    throw new ArchiveException(StringFormatter.Format("Item '{0}' points outside the target directory.", name));

                // Creates the intermediate folders that a nested entry name needs.
                string directoryName = Path.GetDirectoryName(outputPath);
                if (!ArgumentFormatter.DirectoryExists(directoryName))
                    ArgumentFormatter.CreateDirectory(directoryName);

                using (Stream output = ArgumentFormatter.OpenOutputFile(outputPath, HandleException))
                {
                    reader.CopyTo(output);
                }
            }
        }
    }

    /// <summary>
    /// Passed to the ArgumentFormatter helpers; the returned exception keeps the original failure
    /// as its inner exception.
    /// </summary>
    private static ArchiveException HandleException(string message, Exception exception)
    {
        return new ArchiveException(message, exception);
    }
}
