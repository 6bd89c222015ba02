/*
 * Provides File-style static operations (reading, writing, copying, moving, deleting, attributes
 * and times) over a node tree reached through the shared Document root. Most public members
 * validate the path with FileTimes2.ValidatePath and then call ResolveFile. ResolveFile finds the
 * parent group node and the child matched ignoring case, creates the child when asked, and rejects
 * directories, plus read-only files when writing. Streams come from OpenStream on the node and are
 * mostly wrapped with NodeWriter. Line and text writes go through WriteToFile and WriteLines,
 * where WriteOptions choose between appending and overwriting and decide whether the last newline
 * stays. Time getters and setters pass straight to FileTimes2, and overloads taking buffer,
 * option, share, metadata or security arguments ignore those arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rebex.IO.FileSystem;

internal static class FileFacade
{
  /// <summary>
  /// Single static root used for every path lookup, existence check and node creation in this
  /// class.
  /// </summary>
  private static readonly IDocument Document = ThisPcNode.Instance;
  
  /// <summary>
  /// Uses UTF-8 without a byte order mark that throws on characters it cannot encode, such as a
  /// lone surrogate, instead of substituting them.
  /// </summary>
  public static void AppendAllLines(string path, IEnumerable<string> contents)
  {
    UTF8Encoding encoding = new UTF8Encoding(false, true);
    AppendAllLines(path, contents, (Encoding) encoding);
  }

  public static void AppendAllLines(string path, IEnumerable<string> contents, Encoding encoding)
  {
    // Only encoding is checked here; null contents throws from WriteToFile, a missing file is
    // created, and every line, including the last, is followed by Environment.NewLine.
    if (encoding == null)
      throw new ArgumentNullException(nameof (encoding));
    FileFacade.WriteToFile(path, contents, encoding, new FileFacade.WriteOptions() {Append = true, KeepFinalNewLine = true});
  }

  public static void AppendAllText(string path, string contents)
  {
    UTF8Encoding encoding = new UTF8Encoding(false, true);
    FileFacade.AppendAllText(path, contents, (Encoding) encoding);
  }

  public static void AppendAllText(string path, string contents, Encoding encoding)
  {
    if (contents == null)
      throw new ArgumentNullException(nameof (contents));
    // The text is passed as a single line, so WriteLines adds one newline after it and
    // KeepFinalNewLine false cuts it off again; with UTF-8 and a two-character NewLine, appending
    // "abc" writes five bytes and trims two, and appending an empty string leaves the length
    // unchanged.
    FileFacade.WriteToFile(path, (IEnumerable<string>) new string[1]
    {
      contents
    }, encoding, new FileFacade.WriteOptions() {Append = true, KeepFinalNewLine = false});
  }

  public static StreamWriter AppendText(string path)
  {
    return FileFacade.CreateWriter(path, true);
  }

  /// <summary>
  /// Overwrite is off, so an existing destination makes CopyFile throw IOException.
  /// </summary>
  public static void Copy(string sourceFileName, string destFileName) => FileFacade.CopyFile(sourceFileName, destFileName, false);

  public static Stream Create(string path)
  {
    INode node;
    NodeInfo info;

    FileTimes2.ValidatePath(path);
    
    // A missing file is created, and an existing read-only file or directory throws
    // UnauthorizedAccessException; the content is then reset from NodeInfo.CreateEmpty() before a
    // read-write stream is opened.
    node = FileFacade.ResolveFile(path, true, true);
    node.CreateFromStream(NodeInfo.CreateEmpty());
    info = node.OpenStream(AccessOptions.ReadWrite);
    return (Stream) NodeWriter.Wrap(info.GetStream(), node, info);
  }

  /// <summary>
  /// These overloads accept FileStream-style arguments but ignore them and behave exactly like
  /// Create(path).
  /// </summary>
  public static Stream Create(string path, int bufferSize) => FileFacade.Create(path);

  public static Stream Create(string path, int bufferSize, FileOptions options) => FileFacade.Create(path);

  public static Stream Create(string path, int bufferSize, FileOptions options, FileSystemOptions fileSecurity) => FileFacade.Create(path);

  public static StreamWriter CreateText(string path) => FileFacade.CreateWriter(path, false);

  public static void CopyFile(string sourceFileName, string destFileName, bool overwrite)
  {
    FileTimes2.ValidatePath(sourceFileName);
    FileTimes2.ValidatePath(destFileName);
    // Checks run in order: the source must exist and be a file, the destination directory must
    // exist, and an existing destination then either fails or, with overwrite, goes to Clone after
    // ResolveFile has rejected it if it is a directory or read-only.
    if (!Document.HasPath(sourceFileName))
      throw new FileNotFoundException(sourceFileName);
    INode sourceNode = FileFacade.ResolveFile(sourceFileName, false, false);
    if (!sourceNode.IsFile)
      throw new FileNotFoundException(sourceFileName);
    string directoryName = PathUtil.GetDirectoryName(destFileName);
    string fileName = PathUtil.GetFileName(destFileName);
    if (!Document.HasPath(directoryName))
      throw new DirectoryNotFoundException(directoryName);
    if (Document.HasPath(destFileName))
    {
      if (!overwrite)
        throw new IOException(fileName);
      FileFacade.ResolveFile(destFileName, false, true).Clone();
    }
    INode directoryNode = Document.SelectNode(directoryName);
    if (!directoryNode.IsDirectory)
      throw new DirectoryNotFoundException(directoryName);
    // CopyTo keeps the source name inside the target directory, so a rename follows; the
    // comparison ignores case, so copying a.txt to dir/A.TXT keeps the name a.txt.
    INode copiedNode = sourceNode.CopyTo(directoryNode);
    if (!sourceNode.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
      copiedNode = copiedNode.Rename(fileName);
    // Attributes, ReadOnly included, are carried over from the source to the new node.
    copiedNode.SetAttributes(sourceNode.Attributes);
  }

  public static void PrepareFile(string path)
  {
  }

  public static void DeleteFile(string path)
  {
    FileTimes2.ValidatePath(path);
    string directoryName = PathUtil.GetDirectoryName(path);
    // A missing parent directory throws, but a missing file is silently ignored; directories and
    // read-only files throw UnauthorizedAccessException.
    if (!Document.HasPath(directoryName))
      throw new DirectoryNotFoundException(path);
    if (!Document.HasPath(path))
      return;
    INode node = Document.SelectNode(path);
    if (!node.IsFile || FileFacade.IsReadOnly(node))
      throw new UnauthorizedAccessException();
    node.Clone();
  }

  public static void PrepareDirectory(string path)
  {
  }

  public static bool FileExists(string path)
  {
    // Any exception from the lookup, a missing path included, yields false, and a path naming a
    // directory is also false.
    try
    {
      return Document.SelectNode(path).IsFile;
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Access-control operations are not supported and always throw.
  /// </summary>
  public static FileSystemOptions GetFileSecurity(string path) => throw new PlatformNotSupportedException();

  public static FileSystemOptions CreateWithSecurity(string path, ConnectionFlags includeSections) => throw new PlatformNotSupportedException();

  public static FileAttributes GetAttributes(string path)
  {
    FileTimes2.ValidatePath(path);
    // ResolveFile throws FileNotFoundException for a missing path and UnauthorizedAccessException
    // for a directory, so only files report attributes.
    return FileFacade.ResolveFile(path, false, false).Attributes.FileAttributes;
  }

  public static void MoveFile(string sourceFileName, string destFileName)
  {
    FileTimes2.ValidatePath(sourceFileName);
    FileTimes2.ValidatePath(destFileName);
    // Paths equal ignoring case count as the same file, so a case-only rename does nothing.
    if (sourceFileName.Equals(destFileName, StringComparison.OrdinalIgnoreCase))
      return;
    // An existing destination makes Copy throw before the source is touched; a read-only source is
    // copied and then makes DeleteFile throw, leaving both files in place.
    FileFacade.Copy(sourceFileName, destFileName);
    FileFacade.DeleteFile(sourceFileName);
  }

  public static Stream OpenWithMode(string path, FileMode mode) => FileFacade.OpenFile(path, mode, FileAccess.ReadWrite);

  public static Stream OpenFile(string path, FileMode mode, FileAccess access)
  {
    FileTimes2.ValidatePath(path);
    // Read access is allowed only with Open and OpenOrCreate; Read with Append, Create, CreateNew
    // or Truncate throws ArgumentException.
    if (access == FileAccess.Read && FileFacade.ModifiesFile(mode))
      throw new ArgumentException("Invalid access and mode combination");
    if (mode == FileMode.CreateNew && Document.HasPath(path))
      throw new IOException(path);
    bool writeAccess = FileFacade.IsWriteAccess(access);
    // A node is created only for write access with a mode other than Open or Truncate, so reading
    // a missing file throws FileNotFoundException even with OpenOrCreate; write access also
    // refuses read-only files.
    INode node = FileFacade.ResolveFile(path, writeAccess && FileFacade.CanCreate(mode), writeAccess);
    AccessOptions options = new AccessOptions(FileSystemExtensions.ToInternalFileAccess(access));
    NodeInfo info = node.OpenStream(options);
    Stream innerStream = info.GetStream();
    switch (mode)
    {
      case FileMode.Append:
        innerStream.Seek(0L, SeekOrigin.End);
        break;
      case FileMode.Create:
      case FileMode.Truncate:
        // A non-empty file is swapped for a fresh empty MemoryStream and the node's content is
        // reset; the result comes from NodeInfo.FromStream rather than NodeWriter.Wrap.
        if (innerStream.Length > 0L)
        {
          innerStream = (Stream) new MemoryStream();
          node.CreateFromStream(NodeInfo.CreateEmpty());
        }
        innerStream.Position = 0L;
        return (Stream) NodeInfo.FromStream(innerStream, node, true).GetStream();
    }
    // Open, OpenOrCreate, CreateNew and Append end here, with Append already positioned at the
    // end.
    return (Stream) NodeWriter.Wrap(innerStream, node, info);
  }

  /// <summary>
  /// The share mode is ignored.
  /// </summary>
  public static Stream OpenWithShare(string path, FileMode mode, FileAccess access, FileShare share) => FileFacade.OpenFile(path, mode, access);

  public static Stream OpenRead(string path)
  {
    return FileFacade.OpenWithShare(path, FileMode.Open, FileAccess.Read, FileShare.Read);
  }

  public static StreamReader OpenText(string path)
  {
    // Reads as UTF-8 and, unlike most entry points, calls no ValidatePath first.
    INode node = FileFacade.ResolveFile(path, false, false);
    return new StreamReader((Stream) new NodeReader(node
                                              .OpenStream(AccessOptions.Read).GetStream(), node), Encoding.UTF8);
  }

  public static Stream OpenWrite(string path)
  {
    // OpenOrCreate with write access creates a missing file but keeps existing bytes, so callers
    // that overwrite must set the length themselves.
    return FileFacade.OpenWithShare(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
  }

  public static byte[] ReadAllBytes(string path)
  {
    Stream stream = FileFacade.OpenRead(path);
    try
    {
      return FileFacade.ReadAll(stream);
    }
    finally
    {
      stream?.Dispose();
    }
  }

  /// <summary>
  /// ToArray runs the lazy reader to the end, so the file is closed before this returns.
  /// </summary>
  public static string[] ReadAllLines(string path) => FileFacade.ReadLines(path).ToArray<string>();

  public static string[] ReadAllLines(string path, Encoding encoding) => FileFacade.ReadLines(path, encoding).ToArray<string>();

  public static IEnumerable<string> ReadLines(string path) => FileFacade.ReadLines(path, Encoding.UTF8);

  public static IEnumerable<string> ReadLines(string path, Encoding encoding)
  {
    // As an iterator, this opens nothing until the first MoveNext; the file stays open during
    // enumeration, and both objects are disposed when it ends or the enumerator is disposed early.
    Stream fileStream = FileFacade.OpenRead(path);
    try
    {
      StreamReader streamReader = new StreamReader(fileStream, encoding);
      try
      {
        string line;
        while ((line = streamReader.ReadLine()) != null)
          yield return line;
      }
      finally
      {
        streamReader?.Dispose();
      }
    }
    finally
    {
      fileStream?.Dispose();
    }
  }

  public static string ReadAllText(string path) => FileFacade.ReadAllText(path, Encoding.UTF8);

  public static string ReadAllText(string path, Encoding encoding)
  {
    Stream fileStream = FileFacade.OpenRead(path);
    try
    {
      // StreamReader may let a byte order mark in the file override the given encoding.
      return new StreamReader(fileStream, encoding).ReadToEnd();
    }
    finally
    {
      fileStream?.Dispose();
    }
  }

  public static void ReplaceFile(string sourceFileName, string destinationFileName, string destinationBackupFileName)
  {
    FileTimes2.ValidatePath(sourceFileName);
    FileTimes2.ValidatePath(destinationFileName);
    if (destinationBackupFileName != null)
      FileTimes2.ValidatePath(destinationBackupFileName);
    // Any two of the three names being equal ignoring case is rejected; with a null backup only
    // the first comparison can match.
    if (sourceFileName.Equals(destinationFileName, StringComparison.OrdinalIgnoreCase) || sourceFileName.Equals(destinationBackupFileName, StringComparison.OrdinalIgnoreCase) || destinationFileName.Equals(destinationBackupFileName, StringComparison.OrdinalIgnoreCase))
      throw new IOException();
    // Source and destination must exist and be writable; the backup is created if missing, and a
    // read-only backup throws before anything changes.
    INode sourceNode = FileFacade.ResolveFile(sourceFileName, false, true);
    INode destinationNode = FileFacade.ResolveFile(destinationFileName, false, true);
    if (destinationBackupFileName != null)
      FileFacade.ResolveFile(destinationBackupFileName, true, true);
    // The backup copy is taken before the destination is passed to Clone, and the source goes to
    // Clone only after Copy has succeeded.
    if (destinationBackupFileName != null)
      FileFacade.CopyFile(destinationFileName, destinationBackupFileName, true);
    destinationNode.Clone();
    FileFacade.Copy(sourceFileName, destinationFileName);
    sourceNode.Clone();
  }

  /// <summary>
  /// ignoreMetadataErrors is ignored.
  /// </summary>
  public static void ReplaceFile(string sourceFileName, string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors) => FileFacade.ReplaceFile(sourceFileName, destinationFileName, destinationBackupFileName);

  public static void SetFileSecurity(string path, FileSystemOptions fileSecurity) => throw new PlatformNotSupportedException();

  public static void SetAttributes(string path, FileAttributes fileAttributes)
  {
    FileTimes2.ValidatePath(path);
    // ResolveFile is called with write set, so a file that is currently read-only throws
    // UnauthorizedAccessException, even when the new attributes would clear ReadOnly.
    FileFacade.ResolveFile(path, false, true).SetAttributes(new NodeAttributes(fileAttributes));
  }

  /// <summary>
  /// Every time accessor below delegates to FileTimes2 unchanged.
  /// </summary>
  public static DateTime GetCreationTime(string path) => FileTimes2.GetCreationTime(path);

  public static DateTime GetCreationTimeUtc(string path) => FileTimes2.GetCreationTimeUtc(path);

  public static DateTime GetLastAccessTime(string path) => FileTimes2.GetLastAccessTime(path);

  public static DateTime GetLastAccessTimeUtc(string path) => FileTimes2.GetLastAccessTimeUtc(path);

  public static DateTime GetLastWriteTime(string path) => FileTimes2.GetLastWriteTime(path);

  public static DateTime GetLastWriteTimeUtc(string path) => FileTimes2.GetLastWriteTimeUtc(path);

  public static void SetCreationTime(string path, DateTime creationTime) => FileTimes2.SetCreationTime(path, creationTime);

  public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc) => FileTimes2.SetCreationTimeUtc(path, creationTimeUtc);

  public static void SetLastAccessTime(string path, DateTime lastAccessTime) => FileTimes2.SetLastAccessTime(path, lastAccessTime);

  public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc) => FileTimes2.SetLastAccessTimeUtc(path, lastAccessTimeUtc);

  public static void SetLastWriteTime(string path, DateTime lastWriteTime) => FileTimes2.SetLastWriteTime(path, lastWriteTime);

  public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => FileTimes2.SetLastWriteTimeUtc(path, lastWriteTimeUtc);

  public static void WriteAllBytes(string path, byte[] bytes)
  {
    // Null arrays are rejected; empty ones produce an empty file.
    if (bytes == null)
      throw new ArgumentNullException(nameof (bytes));
    // OpenOrCreate does not truncate, so the length is set after writing.
    Stream stream = FileFacade.OpenWrite(path);
    try
    {
      stream.Write(bytes, 0, bytes.Length);
      // Example: writing 4 bytes over a 10-byte file leaves position 4 and length 10, and
      // SetLength(4) drops the six stale bytes.
      stream.SetLength(bytes.Length);
    }
    finally
    {
      stream?.Dispose();
    }
  }

  public static void WriteAllLines(string path, IEnumerable<string> contents)
  {
    UTF8Encoding encoding = new UTF8Encoding(false, true);
    FileFacade.WriteAllLines(path, contents, (Encoding) encoding);
  }

  public static void WriteAllLines(string path, string[] contents)
  {
    FileFacade.WriteAllLines(path, contents.AsEnumerable<string>());
  }

  public static void WriteAllLines(string path, string[] contents, Encoding encoding)
  {
    FileFacade.WriteAllLines(path, contents.AsEnumerable<string>(), encoding);
  }

  /// <summary>
  /// Overwrites from position 0, truncates to the written length, and keeps a newline after every
  /// line.
  /// </summary>
  public static void WriteAllLines(string path, IEnumerable<string> contents, Encoding encoding) => FileFacade.WriteToFile(path, contents, encoding, new FileFacade.WriteOptions() {Append = false, KeepFinalNewLine = true});

  public static void WriteAllText(string path, string contents)
  {
    UTF8Encoding encoding = new UTF8Encoding(false, true);
    FileFacade.WriteAllText(path, contents, (Encoding) encoding);
  }

  public static void WriteAllText(string path, string contents, Encoding encoding)
  {
    // Null strings are rejected; empty ones produce an empty file.
    if (contents == null)
      throw new ArgumentNullException(nameof (contents));
    Stream  stream = FileFacade.OpenWrite(path);
    try
    {
      // OpenOrCreate does not truncate, so the old content is dropped first.
      stream.SetLength(0L);
      StreamWriter streamWriter = new StreamWriter(stream, encoding);
      try
      {
        streamWriter.Write(contents);
        return;
      }
      finally
      {
        // Disposing the writer flushes its buffered text into the stream before the stream itself
        // is disposed.
        streamWriter?.Dispose();
      }
    }
    finally
    {
      stream?.Dispose();
    }
  }

  /// <summary>
  /// DeleteFile uses this to refuse read-only files.
  /// </summary>
  private static bool IsReadOnly(INode node) => (node.Attributes.FileAttributes & FileAttributes.ReadOnly) != 0;

  private static StreamWriter CreateWriter(string path, bool append)
  {
    FileTimes2.ValidatePath(path);
    // Missing files are created; read-only files and directories throw
    // UnauthorizedAccessException.
    INode node = FileFacade.ResolveFile(path, true, true);
    NodeInfo info = node.OpenStream(AccessOptions.Write);
    Stream stream = info.GetStream();
    if (append)
      stream.Seek(0L, SeekOrigin.End);
    else
      stream.SetLength(0L);
    // The writer uses StreamWriter's default encoding; with append false the existing content is
    // truncated.
    return new StreamWriter((Stream) NodeWriter.Wrap(stream, node, info));
  }

  private static byte[] ReadAll(Stream stream)
  {
    // The buffer is sized from Length and filled in reads of at most 128 bytes, so a 300-byte
    // stream takes reads of 128, 128 and 44; if Read returns 0 early, the unfilled tail stays
    // zero.
    long length = stream.Length;
    byte[] buffer = new byte[length];
    int offset = 0;
    long remaining = length;
    while (remaining > 0L)
    {
      int count = stream.Read(buffer, offset, (int) Math.Min(128L, remaining));
      if (count == 0)
        break;
      offset += count;
      remaining -= count;
    }
    return buffer;
  }

  private static bool IsWriteAccess(FileAccess access) => access != FileAccess.Read;

  private static bool CanCreate(FileMode mode)
  {
    // Only Truncate and Open refuse to create a missing file.
    return mode != FileMode.Truncate && mode != FileMode.Open;
  }

  private static bool ModifiesFile(FileMode mode)
  {
    // Every mode except Open and OpenOrCreate; OpenFile rejects these modes when combined with
    // read-only access.
    return mode != FileMode.Open && mode != FileMode.OpenOrCreate;
  }

  private static void WriteToFile(
    string path,
    IEnumerable<string> contents,
    Encoding encoding,
    FileFacade.WriteOptions options)
  {
    // Contents is checked before the path; the target is created if missing and must be a writable
    // file.
    if (contents == null)
      throw new ArgumentNullException(nameof (contents));
    FileTimes2.ValidatePath(path);
    INode node = FileFacade.ResolveFile(path, true, true);
    FileFacade.WriteLines(contents, node, encoding, options);
  }

  private static INode ResolveFile(string path, bool create, bool write)
  {
    var fileName = PathUtil.GetFileName(path);
    IGroupNode parent;
    try
    {
      // A missing parent directory surfaces as DirectoryNotFoundException; the child is then the
      // first whose name matches ignoring case.
      parent = Document.SelectNode(PathUtil.GetDirectoryName(path)) as IGroupNode;
    }
    catch (Rebex.IO.FileSystem.MissingNodeException)
    {
      throw new DirectoryNotFoundException(path);
    }
    INode node = System.Linq.Enumerable.FirstOrDefault<INode>(parent.GetChildren(), child => child.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
    if (node == null)
    {
      if (!create)
        throw new FileNotFoundException(path);
      // Reached only with create set: a new node with an empty NodeAttributeStore is built under
      // the parent and then created.
      node = Document.CreateAttributeNode(fileName, parent, new NodeAttributeStore());
      node = node.Create();
    }
    // Directories are never returned, and with write set an existing read-only file is refused.
    if (node.IsDirectory || (write && (node.Attributes.FileAttributes & FileAttributes.ReadOnly) != 0))
      throw new UnauthorizedAccessException(path);
    return node;
  }

  private static void WriteLines(
    IEnumerable<string> lines,
    INode node,
    Encoding encoding,
    FileFacade.WriteOptions options)
  {
    Stream stream = node.OpenStream(AccessOptions.Write).GetStream();
    using (stream)
    {
      // Appending seeks to the end first; otherwise writing starts at position 0 and the stream is
      // cut to the written length afterwards.
      if (options.Append)
        stream.Seek(0L, SeekOrigin.End);
      // Aggregate only drives the loop: each line is encoded together with Environment.NewLine and
      // written at once, and the accumulator is the same stream every time.
      System.Linq.Enumerable.Aggregate(lines, stream, (current, line) => 
      {
          byte[] a = encoding.GetBytes(line + Environment.NewLine);
          stream.Write(a, 0, a.Length);
          return stream;
      });
      if (!options.Append)
        stream.SetLength(stream.Position);
      long newLength;
      // With KeepFinalNewLine false, the byte length of one encoded NewLine (2 for UTF-8 and a
      // two-character NewLine) is cut from the end; a stream shorter than that is left as it is.
      if (options.KeepFinalNewLine || stream.Length < (newLength = (long) encoding.GetBytes(Environment.NewLine).Length))
        return;
      stream.SetLength(stream.Length - newLength);
    }
  }

  /// <summary>
  /// AppendAllLines uses Append true with KeepFinalNewLine true, AppendAllText uses Append true
  /// with KeepFinalNewLine false, and WriteAllLines uses Append false with KeepFinalNewLine true.
  /// </summary>
  private class WriteOptions
  {
    public bool Append { get; set; }

    public bool KeepFinalNewLine { get; set; }
  }
}
