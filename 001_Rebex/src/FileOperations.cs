/*
 * Exposes file-style operations (reading, writing, copying, moving, deleting, attributes and
 * times) over a virtual node tree held in one shared provider. Most entry points validate the
 * path, then resolve it with GetNode. GetNode finds the parent directory, matches the child name
 * case-insensitively, can create a missing file node, and refuses directories and, for writes,
 * read-only files. Streams handed to callers wrap the node's opened content so the node travels
 * with the stream. Line-based writers go through WriteHelper and WriteContent, which encode each
 * line with a trailing newline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

internal static class FileOperations
{
    /// <summary>
    /// Cast to INodeQuery for lookups and to IChangeTracker for node creation, so the provider must
    /// implement both or those casts throw InvalidCastException.
    /// </summary>
    private static readonly IVfsProvider _fileSystem;

    static FileOperations()
    {
        _fileSystem = ShellNamespace.Default;
    }

    public static void WriteLines(string path, IEnumerable<string> contents)
    {
        // The encoder writes no byte-order mark and throws on text it cannot encode, such as a
        // lone surrogate, rather than substituting characters.
        var encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        WriteLinesWithEncoding(path, contents, encoding);
    }

    public static void AppendLinesWithEncoding(string path, IEnumerable<string> contents, System.Text.Encoding encoding)
    {
        if (encoding == null)
            throw new ArgumentNullException(nameof(encoding));

        // Both flags are true, so every line, the last included, keeps its newline, and nothing
        // already in the file is cut.
        WriteHelper(path, contents, encoding, new WriteOptions() { Append = true, OmitFinalNewLine = true });
    }

    public static void WriteAllText(string path, string contents)
    {
        var encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        WriteAllTextWithEncoding(path, contents, encoding);
    }

    public static void AppendAllTextWithEncoding(string path, string contents, System.Text.Encoding encoding)
    {
        if (contents == null)
            throw new ArgumentNullException(nameof(contents));

        // With OmitFinalNewLine false, WriteContent writes the text plus a newline and then strips
        // those newline bytes, so the file grows by exactly the encoded text.
        WriteHelper(path, new[] { contents }, encoding, new WriteOptions() { Append = true, OmitFinalNewLine = false });
    }

    public static StreamWriter AppendText(string path)
    {
        return OpenWriterHelper(path, true);
    }

    public static void Copy(string sourcePath, string destPath)
    {
        CopyFile(sourcePath, destPath, false);
    }

    /// <summary>
    /// GetNode creates the file if it is missing and rejects a read-only one. The content is
    /// emptied before the read-write stream is opened, so any previous data is gone.
    /// </summary>
    public static Stream Create(string path)
    {
        FileTimeHelper.ValidatePath(path);

        var node = GetNode(path, true, true);
        node.SetContent(FileContent.Empty());

        var content = node.OpenContent(AccessOptions.ReadWrite);

        return StreamWrapper.WrapNodeStream(content.GetStream(), node, content);
    }

    /// <summary>
    /// The extra arguments of these overloads are ignored; all three behave exactly like
    /// Create(path).
    /// </summary>
    public static Stream Create(string path, int bufferSize)
    {
        return Create(path);
    }

    public static Stream Create(string path, int bufferSize, FileOptions options)
    {
        return Create(path);
    }

    public static Stream Create(string path, int bufferSize, FileOptions options, FileSecurity fileSecurity)
    {
        return Create(path);
    }

    public static StreamWriter CreateText(string path)
    {
        return OpenWriterHelper(path, false);
    }

    public static void CopyFile(string sourcePath, string destPath, bool overwrite)
    {
        // For a missing source, CanAdoptPath raises FileNotFoundException first; GetNode would
        // otherwise surface it differently.
        FileTimeHelper.ValidatePath(sourcePath);
        FileTimeHelper.ValidatePath(destPath);

        if (!((INodeQuery)_fileSystem).CanAdoptPath((NodePath)sourcePath))
            throw new FileNotFoundException(sourcePath);

        var srcFile = GetNode(sourcePath, false, false);

        if (!srcFile.IsFile)
            throw new FileNotFoundException(sourcePath);

        var destDirectory = PathHelpers.GetParentPath(destPath);
        var destFileName = PathHelpers.GetLastSegment(destPath);

        if (!((INodeQuery)_fileSystem).CanAdoptPath((NodePath)destDirectory))
            throw new DirectoryNotFoundException(destDirectory);

        // With overwrite set, the existing destination is checked as writable (GetNode with
        // forWrite throws on read-only) and passed to ResolveTarget, the same final call
        // DeleteFile makes. Without overwrite, an existing destination raises IOException.
        if (((INodeQuery)_fileSystem).CanAdoptPath((NodePath)destPath))
        {
            if (overwrite)
                GetNode(destPath, false, true).ResolveTarget();
            else
                throw new IOException(destFileName);
        }

        var destNodeDirectory = ((INodeQuery)_fileSystem).ExtractNode((NodePath)destDirectory);
        if (!destNodeDirectory.IsDirectory)
            throw new DirectoryNotFoundException(destDirectory);

        // The copy lands in the destination directory under the source's name; only a name that
        // differs beyond letter case leads to the GetChild step.
        var destFile = srcFile.CopyTo(destNodeDirectory);

        if (!srcFile.Name.Equals(destFileName, StringComparison.OrdinalIgnoreCase))
            destFile = destFile.GetChild(destFileName);

        // Attributes are copied explicitly after CopyTo, so a read-only source yields a read-only
        // copy.
        destFile.SetAttributes(srcFile.Attributes);
    }

    public static void NoOp(string path)
    {
    }

    public static void DeleteFile(string path)
    {
        FileTimeHelper.ValidatePath(path);

        var parentPath = PathHelpers.GetParentPath(path);
        if (!((INodeQuery)_fileSystem).CanAdoptPath((NodePath)parentPath))
            throw new DirectoryNotFoundException(path);

        // A missing file is not an error, but a missing parent directory is.
        if (!((INodeQuery)_fileSystem).CanAdoptPath((NodePath)path))
            return;

        var file = ((INodeQuery)_fileSystem).ExtractNode((NodePath)path);
        // Directories and read-only files are both reported as UnauthorizedAccessException.
        if (!file.IsFile || IsReadOnly(file))
            throw new UnauthorizedAccessException();

        file.ResolveTarget();
    }

    public static void NoOpFolder(string path)
    {
    }

    public static bool Exists(string path)
    {
        // Any lookup failure, including a bad path, yields false; an existing directory also
        // yields false because only file nodes count.
        VfsNode file;
        try
        {
            file = ((INodeQuery)_fileSystem).ExtractNode((NodePath)path);
        }
        catch (Exception)
        {
            return false;
        }
        return file.IsFile;
    }

    public static FileSecurity GetAccessControl(string path)
    {
        throw new PlatformNotSupportedException();
    }

    public static FileSecurity GetAccessControlWithSections(string path, AccessControlSections includeSections)
    {
        throw new PlatformNotSupportedException();
    }

    public static FileAttributes GetAttributes(string path)
    {
        FileTimeHelper.ValidatePath(path);

        // Read access only, so read-only files are allowed; a directory still throws
        // UnauthorizedAccessException from GetNode.
        return GetNode(path, false, false).Attributes.FileAttributes;
    }

    public static void Move(string sourcePath, string destPath)
    {
        FileTimeHelper.ValidatePath(sourcePath);
        FileTimeHelper.ValidatePath(destPath);

        // Same path ignoring case is a no-op. Otherwise the copy runs with overwrite off, so an
        // existing destination throws IOException before the source is touched, and the source is
        // deleted only after the copy succeeds.
        if (sourcePath.Equals(destPath, StringComparison.OrdinalIgnoreCase))
            return;

        Copy(sourcePath, destPath);
        DeleteFile(sourcePath);
    }

    public static Stream OpenWithMode(string path, FileMode mode)
    {
        return OpenStream(path, mode, FileAccess.ReadWrite);
    }

    public static Stream OpenStream(string path, FileMode mode, FileAccess access)
    {
        FileTimeHelper.ValidatePath(path);

        // Read-only access is accepted only with Open or OpenOrCreate; every other mode implies
        // writing.
        if (access == FileAccess.Read && RequiresWriteAccess(mode))
            throw new ArgumentException("Invalid access and mode combination");

        if (mode == FileMode.CreateNew)
        {
            if (((INodeQuery)_fileSystem).CanAdoptPath((NodePath)path))
                throw new IOException(path);
        }

        // Creation happens only when writing and the mode is not Open or Truncate. For example,
        // Append with Write access creates a missing file, while Open with Read access throws
        // FileNotFoundException for it.
        var writing = AllowsFileAccess(access);
        var node = GetNode(path, writing && AllowsFileMode(mode), writing);

        var options = FileSystemExtensions.AccessKindOf(access);
        var content = node.OpenContent(options);
        var stream = content.GetStream();

        switch (mode)
        {
            case FileMode.Create:
            case FileMode.Truncate:
                // For Create and Truncate, an existing non-empty content is replaced by a fresh
                // memory stream and the node is emptied. The result is returned through
                // FileContent.FromStream rather than WrapNodeStream.
                if (stream.Length > 0)
                {
                    stream = new MemoryStream();
                    node.SetContent(FileContent.Empty());
                }
                stream.Position = 0;
                return FileContent.FromStream(stream, node, true).GetStream();
            case FileMode.Append:
                stream.Seek(0, SeekOrigin.End);
                break;
        }

        return StreamWrapper.WrapNodeStream(stream, node, content);
    }

    public static Stream OpenShared(string path, FileMode mode, FileAccess access, FileShare share)
    {
        // The share argument is ignored; sharing is not enforced here.
        return OpenStream(path, mode, access);
    }

    public static Stream OpenRead(string path)
    {
        return OpenShared(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public static StreamReader OpenText(string path)
    {
        // Opened for reading only, with UTF-8 as the starting encoding; a missing file throws
        // FileNotFoundException from GetNode.
        var node = GetNode(path, false, false);

        return new StreamReader(new NodeStream(node.OpenContent(AccessOptions.Read).GetStream(), node), System.Text.Encoding.UTF8);
    }

    public static Stream OpenWrite(string path)
    {
        // OpenOrCreate with Write access creates a missing file but keeps existing bytes, which is
        // why the writers below set the length themselves.
        return OpenShared(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
    }

    public static byte[] ReadAllBytes(string path)
    {
        using var stream = OpenRead(path);
        // The whole content is buffered in memory, sized from the stream's reported Length.
        return ReadToEnd(stream);
    }

    public static string[] ReadAllLines(string path)
    {
        return EnumerateLines(path).ToArray();
    }

    public static string[] ReadAllLinesWithEncoding(string path, System.Text.Encoding encoding)
    {
        return EnumerateLinesWithEncoding(path, encoding).ToArray();
    }

    public static IEnumerable<string> EnumerateLines(string path)
    {
        return EnumerateLinesWithEncoding(path, System.Text.Encoding.UTF8);
    }

    public static IEnumerable<string> EnumerateLinesWithEncoding(string path, System.Text.Encoding encoding)
    {
        // Because this is an iterator, nothing is opened or validated until enumeration starts.
        // The stream and reader are disposed when enumeration ends or the enumerator is disposed;
        // ReadAllLines forces a full pass with ToArray.
        using var stream = OpenRead(path);
        using var reader = new StreamReader(stream, encoding);

        string line = null;
        while (!reader.EndOfStream)
        {
            line = reader.ReadLine();
            yield return line;
        }

        yield break;
    }

    public static string ReadAllText(string path)
    {
        return ReadAllTextWithEncoding(path, System.Text.Encoding.UTF8);
    }

    public static string ReadAllTextWithEncoding(string path, System.Text.Encoding encoding)
    {
        using var stream = OpenRead(path);
        // A null encoding falls back to UTF-8, and a byte-order mark in the file can still
        // override the encoding the reader starts with.
        return new StreamReader(stream, encoding ?? System.Text.Encoding.UTF8).ReadToEnd();
    }

    public static void Replace(string sourcePath, string destinationPath, string destinationBackupPath)
    {
        FileTimeHelper.ValidatePath(sourcePath);
        FileTimeHelper.ValidatePath(destinationPath);

        var hasBackup = destinationBackupPath != null;
        if (hasBackup)
            FileTimeHelper.ValidatePath(destinationBackupPath);

        // Any two equal paths, ignoring case, are rejected. With no backup, destinationBackupPath
        // is null and the two comparisons against it are simply false.
        if (sourcePath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase) ||
            sourcePath.Equals(destinationBackupPath, StringComparison.OrdinalIgnoreCase) ||
            destinationPath.Equals(destinationBackupPath, StringComparison.OrdinalIgnoreCase))
            throw new IOException();

        // Both source and destination must already exist and be writable; GetNode throws
        // otherwise, before anything changes.
        var source = GetNode(sourcePath, false, true);
        var destination = GetNode(destinationPath, false, true);

        if (hasBackup)
        {
            // The backup node is created first so that CopyFile sees an existing target and takes
            // its overwrite branch.
            GetNode(destinationBackupPath, true, true);
            CopyFile(destinationPath, destinationBackupPath, true);
        }

        // The order matters: the backup copy must be taken before ResolveTarget runs on the
        // destination, and the source copy must finish before ResolveTarget runs on the source.
        destination.ResolveTarget();
        Copy(sourcePath, destinationPath);
        source.ResolveTarget();
    }

    public static void ReplaceWithBackup(string sourcePath, string destinationPath, string destinationBackupPath, bool ignoreMetadataErrors)
    {
        Replace(sourcePath, destinationPath, destinationBackupPath);
    }

    public static void SetAccessControl(string path, FileSecurity fileSecurity)
    {
        throw new PlatformNotSupportedException();
    }

    public static void SetAttributes(string path, FileAttributes fileAttributes)
    {
        FileTimeHelper.ValidatePath(path);

        // GetNode is called with forWrite set, so a read-only file throws
        // UnauthorizedAccessException and its attributes, read-only flag included, cannot be
        // changed here.
        GetNode(path, false, true).SetAttributes(new NodeAttributes(fileAttributes));
    }

    public static DateTime GetCreationTime(string path)
    {
        // The time accessors forward their arguments unchanged to FileTimeHelper, the same helper
        // that supplies the path validation used throughout this class.
        return FileTimeHelper.GetCreationTime(path);
    }

    public static DateTime GetCreationTimeUtc(string path)
    {
        return FileTimeHelper.GetCreationTimeUtc(path);
    }

    public static DateTime GetLastAccessTime(string path)
    {
        return FileTimeHelper.GetLastAccessTime(path);
    }

    public static DateTime GetLastAccessTimeUtc(string path)
    {
        return FileTimeHelper.GetLastAccessTimeUtc(path);
    }

    public static DateTime GetLastWriteTime(string path)
    {
        return FileTimeHelper.GetLastWriteTime(path);
    }

    public static DateTime GetLastWriteTimeUtc(string path)
    {
        return FileTimeHelper.GetLastWriteTimeUtc(path);
    }

    public static void SetCreationTime(string path, DateTime creationTime)
    {
        FileTimeHelper.SetCreationTime(path, creationTime);
    }

    public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc)
    {
        FileTimeHelper.SetCreationTimeUtc(path, creationTimeUtc);
    }

    public static void SetLastAccessTime(string path, DateTime lastAccessTime)
    {
        FileTimeHelper.SetLastAccessTime(path, lastAccessTime);
    }

    public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc)
    {
        FileTimeHelper.SetLastAccessTimeUtc(path, lastAccessTimeUtc);
    }

    public static void SetLastWriteTime(string path, DateTime lastWriteTime)
    {
        FileTimeHelper.SetLastWriteTime(path, lastWriteTime);
    }

    public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
    {
        FileTimeHelper.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        // Null is rejected; an empty array gives an empty file.
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));

        using var stream = OpenWrite(path);
        stream.Write(bytes, 0, bytes.Length);
        // OpenWrite does not truncate, so the length is set after writing.
        stream.SetLength(bytes.Length);
    }

    public static void AppendLines(string path, IEnumerable<string> contents)
    {
        var encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        AppendLinesWithEncoding(path, contents, encoding);
    }

    public static void AppendLinesFromArray(string path, string[] contents)
    {
        AppendLines(path, contents.AsEnumerable());
    }

    public static void AppendLinesFromArrayWithEncoding(string path, string[] contents, System.Text.Encoding encoding)
    {
        AppendLinesWithEncoding(path, contents.AsEnumerable(), encoding);
    }

    public static void WriteLinesWithEncoding(string path, IEnumerable<string> contents, System.Text.Encoding encoding)
    {
        WriteHelper(path, contents, encoding, new WriteOptions() { Append = false, OmitFinalNewLine = true });
    }

    public static void AppendAllText(string path, string contents)
    {
        var encoding = new System.Text.UTF8Encoding(false, true);
        AppendAllTextWithEncoding(path, contents, encoding);
    }

    public static void WriteAllTextWithEncoding(string path, string contents, System.Text.Encoding encoding)
    {
        // Null is rejected; empty text gives an empty file.
        if (contents == null)
            throw new ArgumentNullException(nameof(contents));
        using var stream = OpenWrite(path);
        // OpenWrite does not truncate, so the old content is dropped first.
        stream.SetLength(0);
        using var writer = new StreamWriter(stream, encoding);
        writer.Write(contents);
    }

    private static bool IsReadOnly(VfsNode node)
    {
        // True when the ReadOnly bit is set, whatever other attributes are present.
        return (node.Attributes.FileAttributes & FileAttributes.ReadOnly) != 0;
    }

    private static StreamWriter OpenWriterHelper(string path, bool append)
    {
        FileTimeHelper.ValidatePath(path);

        // The file is created if missing and refused if read-only. The writer created below uses
        // its own default UTF-8 encoding.
        var node = GetNode(path, true, true);
        var content = node.OpenContent(AccessOptions.Write);
        var stream = content.GetStream();

        if (append)
        {
            stream.Seek(0, SeekOrigin.End);
        }
        else
        {
            // Without append the existing content is dropped.
            stream.SetLength(0);
        }

        return new StreamWriter(StreamWrapper.WrapNodeStream(stream, node, content));
    }

    private static byte[] ReadToEnd(Stream stream)
    {
        long length = stream.Length;
        var buffer = new byte[length];

        int read = 0;
        int offset = 0;
        long lengthToRead = length;
        do
        {
            // Reads in chunks of at most 128 bytes until the buffer is full or a read returns 0.
            // For example, a length of 300 takes reads of 128, 128 and 44; if the stream ends
            // early, the tail of the buffer stays zero.
            read = stream.Read(buffer, offset, (int)Math.Min(128, lengthToRead));
            offset += read;
            lengthToRead -= read;
        } while (offset != length && read > 0);

        return buffer;
    }

    private static bool AllowsFileAccess(FileAccess access)
    {
        // Write and ReadWrite both count as writing.
        return access != FileAccess.Read;
    }

    private static bool AllowsFileMode(FileMode mode)
    {
        // False for Truncate and Open, the modes that need the file to exist already.
        return (mode != FileMode.Truncate && mode != FileMode.Open);
    }

    private static bool RequiresWriteAccess(FileMode mode)
    {
        // Only Open and OpenOrCreate can be used without write access.
        return (mode != FileMode.Open && mode != FileMode.OpenOrCreate);
    }

    /// <summary>
    /// Append keeps existing bytes and writes at the end. OmitFinalNewLine set to true keeps the
    /// last line's newline; set to false, the trailing newline bytes are removed.
    /// </summary>
    private class WriteOptions
    {
        public bool Append { get; set; }
        public bool OmitFinalNewLine { get; set; }
    }

    private static void WriteHelper(string path, IEnumerable<string> contents, System.Text.Encoding encoding, WriteOptions options)
    {
        if (contents == null)
            throw new ArgumentNullException(nameof(contents));

        FileTimeHelper.ValidatePath(path);

        // The target is created if missing and refused if read-only or a directory.
        var file = GetNode(path, true, true);

        WriteContent(contents, file, encoding, options);
    }

    private static VfsNode GetNode(string path, bool create, bool forWrite)
    {
        Attachment parentNode;
        try
        {
            // A missing parent is reported as DirectoryNotFoundException carrying the full path,
            // not the parent path.
            parentNode = ((INodeQuery)_fileSystem).ExtractNode((NodePath)PathHelpers.GetParentPath(path)) as Attachment;
        }
        catch (Rebex.IO.FileSystem.MissingNodeException)
        {
            throw new DirectoryNotFoundException(path);
        }

        var name = PathHelpers.GetLastSegment(path);

        // The first child whose name matches ignoring case is taken, so "A.txt" finds an existing
        // "a.txt".
        var node = ((VfsNode)parentNode).EnumerateChildren().FirstOrDefault(child => child.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (node == null)
        {
            if (!create)
                throw new FileNotFoundException(path);

            // The node is registered with the provider under the parent and then materialised by
            // Create, whose returned node replaces the registered one.
            node = ((IChangeTracker)_fileSystem).CreateFileNode(name, parentNode, new PropertyStore());
            node = node.Create();
        }

        // not authorized
        if (node.IsDirectory || (forWrite && (node.Attributes.FileAttributes & FileAttributes.ReadOnly) != 0))
            throw new UnauthorizedAccessException(path);

        return node;
    }

    private static void WriteContent(IEnumerable<string> contents, VfsNode file, System.Text.Encoding encoding, WriteOptions options)
    {
        Stream stream = null;
        try
        {
            stream = file.OpenContent(AccessOptions.Write).GetStream();

            if (options.Append)
            {
                stream.Seek(0, SeekOrigin.End);
            }

            // Each line is encoded separately with Environment.NewLine appended. Encoding.GetBytes
            // emits no preamble, so no byte-order mark is written.
            var aggregate = contents.Aggregate(stream, (m, line) =>
            {
                var writer = encoding.GetBytes(line + Environment.NewLine);
                m.Write(writer, 0, writer.Length);
                return m;
            });

            // Without append, content left over from a longer file is cut off.
            if (!options.Append)
                stream.SetLength(stream.Position);

            long truncate = 0;
            // Only when OmitFinalNewLine is false are the newline's encoded bytes trimmed, and
            // only if the stream is at least that long. For example, "abc" with a two-byte newline
            // gives 5 bytes, cut to 3; a stream shorter than the newline is left as is.
            if (!options.OmitFinalNewLine && stream.Length >= (truncate = encoding.GetBytes(Environment.NewLine).Length))
                stream.SetLength(stream.Length - truncate);
        }
        finally
        {
            // The stream is disposed even when encoding or writing throws.
            stream?.Dispose();
        }
    }
}
