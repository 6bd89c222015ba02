/*
 * Declares the option enums and the IFileClient contract for a remote file-transfer client built
 * on Rebex types such as FileSet, FileSystemItem and Checksum. A client exposes its connection
 * settings through IConnectionOptions and its session through Login, Disconnect and Abort. It then
 * offers single-item operations, stream and whole-file transfers, bulk Download, Upload and Delete
 * driven by a TransferMode, listings and checksums. Most blocking members have a Task-returning
 * Async twin. The interface fixes no call order itself; IsConnected and IsAuthenticated report
 * session state for callers to check.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Rebex;
using Rebex.IO;
using Rebex.Net;

/// <summary>
/// Mode argument of the Delete, Download, Upload and GetItems overloads. Every member has an
/// explicit int, so a number stored or cast elsewhere keeps its meaning as long as these numbers
/// stay. Recursive, being 0, is what default(TransferMode) yields.
/// </summary>
public enum TransferMode : int
{
    Recursive = 0,
    NonRecursive = 1,
    MatchFilesShallow = 2,
    MatchFilesDeep = 3,
}

/// <summary>
/// Type of the existingFiles parameter of the Download and Upload overloads, so its member names
/// describe how to treat a target that already exists rather than a listing format. ThrowException
/// is 0 and so is the default value.
/// </summary>
public enum ListingFormat : int
{
    ThrowException = 0,
    Skip = 1,
    Overwrite = 2,
    OverwriteOlder = 3,
    OverwriteDifferentSize = 4,
    OverwriteDifferentChecksum = 5,
    Rename = 6,
    Resume = 7,
}

/// <summary>
/// Type of IConnectionOptions.Encryption; None is 0 and so is the value an unset field holds.
/// </summary>
internal enum EncryptionLevel : int
{
    None = 0,
    Explicit = 1,
    Implicit = 2,
}

internal enum ToggleOption : int
{
    Off = 0,
    On = 1,
}

internal enum DataType : int
{
    Binary = 0,
    Ascii = 1,
}

internal enum NameMode : int
{
    Automatic = 0,
    Manual = 1,
}

/// <summary>
/// Bit flags: All is 7, which is Compression (1) | KeepAlive (2) | Resume (4). A value with one
/// feature cleared, such as All &amp; ~KeepAlive = 5, no longer equals All, so test single features
/// with a mask, not with ==.
/// </summary>
[Flags]
internal enum ProtocolFeatures : int
{
    None = 0,
    Compression = 1,
    KeepAlive = 2,
    Resume = 4,
    All = 7,
}

/// <summary>
/// The numbers skip 1, so casting 1 to this type yields a value that Enum.IsDefined rejects and
/// that ToString prints as "1".
/// </summary>
internal enum ProxyType : int
{
    None = 0,
    Socks = 2,
    Http = 3,
}

/// <summary>
/// Named combinations overlap single bits: SecureCompressed is 3 = Secure | Compressed and
/// SecureProxy is 5 = Secure | Proxy. A value of SecureProxy therefore also passes a mask test for
/// Secure or for Proxy, while Compressed | Proxy (6) has no name of its own.
/// </summary>
[Flags]
internal enum ConnectionFlags : int
{
    None = 0,
    Secure = 1,
    Compressed = 2,
    SecureCompressed = 3,
    Proxy = 4,
    SecureProxy = 5,
}

internal enum ResultKind : int
{
    Success = 0,
    Failure = 1,
}

internal enum ConnectionMode : int
{
    Active = 0,
    Passive = 1,
}

/// <summary>
/// The Description attributes hold display text that is only reachable through reflection, for
/// example TypeDescriptor or GetCustomAttribute. No member is 0, so default(TransferProtocol) is an
/// unnamed value.
/// </summary>
internal enum TransferProtocol : int
{
    [Description("FTP")]
    Ftp = 1,
    [Description("FTP/SSL implicit")]
    FtpSslImplicit = 2,
    [Description("FTP/SSL explicit")]
    FtpSslExplicit = 3,
    [Description("SFTP")]
    Sftp = 4,
}

/// <summary>
/// Settings object reached through IFileClient.Options. ICloneable lets a copy be taken, but Clone
/// returns object and needs a cast back. Several members overlap: KeepAlive and UseCompression with
/// bits in Features, IsSecure with Encryption, and PassiveMode with IFileClient.Mode. The interface
/// does not tie these pairs together.
/// </summary>
internal interface IConnectionOptions : ICloneable
{
    bool IsSecure
    {
        get;
        set;
    }
    EncryptionLevel Encryption
    {
        get;
        set;
    }
    NameMode NameHandling
    {
        get;
        set;
    }
    ProtocolFeatures Features
    {
        get;
        set;
    }
    ProgressStage Stage
    {
        get;
        set;
    }
    bool KeepAlive
    {
        get;
        set;
    }
    bool VerifyServer
    {
        get;
        set;
    }
    bool UseCompression
    {
        get;
        set;
    }
    bool PassiveMode
    {
        get;
        set;
    }
}

/// <summary>
/// Disposable session contract; ServerAddress, UserName and Port have no setters here, so only the
/// implementation assigns them.
/// </summary>
internal interface IFileClient : IDisposable
{
    /// <summary>
    /// The property has no setter, yet the returned options object can still be changed through its
    /// own setters.
    /// </summary>
    IConnectionOptions Options
    {
        get;
    }
    ILogWriter LogWriter
    {
        get;
        set;
    }
    string ServerAddress
    {
        get;
    }
    string UserName
    {
        get;
    }
    int Port
    {
        get;
    }
    Encoding Encoding
    {
        get;
        set;
    }
    bool IsConnected
    {
        get;
    }
    bool IsAuthenticated
    {
        get;
    }
    int Timeout
    {
        get;
        set;
    }
    int ReceiveBufferSize
    {
        get;
        set;
    }
    int SendBufferSize
    {
        get;
        set;
    }
    ConnectionMode Mode
    {
        get;
        set;
    }
    /// <summary>
    /// A handler added to any of these events is referenced by the client until it is removed, so a
    /// long-lived client keeps short-lived subscribers reachable.
    /// </summary>
    event EventHandler<ProblemDetectedEventArgs> ProblemDetected;
    event EventHandler<TraversingEventArgs> Traversing;
    event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
    event EventHandler<DeleteProgressChangedEventArgs> DeleteProgressChanged;
    event EventHandler<ListItemReceivedEventArgs> ListItemReceived;
    void Disconnect();
    void Abort();
    void Login(string userName, string password);
    void KeepAliveSession();
    void ChangeDirectoryUp();
    string ResolvePath(string path);
    void CreateDirectory(string path);
    void RemoveDirectory(string path);
    void Rename(string oldPath, string newPath);
    void SetFileDateTime(string path, DateTime dateTime);
    void DeleteFile(string path);
    void Delete(string path, TransferMode mode);
    void Delete(FileSet fileSet);
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string GetCurrentDirectory();
    DateTime GetFileDateTime(string path);
    long GetFileLength(string path);
    FileSystemItem GetInfo(string path, bool failIfNotFound);
    Stream GetDownloadStream(string path);
    Stream GetDownloadStream(string path, SeekOrigin origin, long offset);
    Stream GetUploadStream(string path);
    Stream GetUploadStream(string path, SeekOrigin origin, long offset);
    /// <summary>
    /// Offsets, lengths and results are long, so positions beyond int.MaxValue (about 2 GB) can be
    /// expressed.
    /// </summary>
    long GetFile(string remotePath, Stream outputStream);
    long GetFile(string remotePath, string localPath);
    long GetFile(string remotePath, Stream outputStream, long remoteOffset);
    /// <summary>
    /// Mind the argument order: remoteOffset comes before localOffset here, while the matching
    /// PutFile overload takes localOffset before remoteOffset. Both are long, so swapped arguments
    /// still compile.
    /// </summary>
    long GetFile(string remotePath, string localPath, long remoteOffset, long localOffset);
    long PutFile(Stream sourceStream, string remotePath);
    long PutFile(string localPath, string remotePath);
    long PutFile(Stream sourceStream, string remotePath, long remoteOffset, long length);
    long PutFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length);
    /// <summary>
    /// The shortest Download and Upload overloads leave out mode, dataType and existingFiles; the
    /// values used in their place are chosen by the implementation, not by this interface.
    /// </summary>
    void Download(string remotePath, string localDirectory);
    void Download(string remotePath, string localDirectory, TransferMode mode);
    void Download(string remotePath, string localDirectory, TransferMode mode, DataType dataType, ListingFormat existingFiles);
    void Download(FileSet fileSet, string localDirectory);
    void Download(FileSet fileSet, string localDirectory, DataType dataType, ListingFormat existingFiles);
    void Upload(string localPath, string remoteDirectory);
    void Upload(string localPath, string remoteDirectory, TransferMode mode);
    void Upload(string localPath, string remoteDirectory, TransferMode mode, DataType dataType, ListingFormat existingFiles);
    void Upload(FileSet fileSet, string remoteDirectory);
    void Upload(FileSet fileSet, string remoteDirectory, DataType dataType, ListingFormat existingFiles);
    FileSystemItemCollection GetList();
    FileSystemItemCollection GetList(string path);
    FileSystemItemCollection GetItems(string path);
    FileSystemItemCollection GetItems(string path, TransferMode mode);
    FileSystemItemCollection GetItems(FileSet fileSet);
    string[] GetNameList();
    string[] GetNameList(string path);
    string[] GetRawList();
    string[] GetRawList(string path);
    Checksum CalculateChecksum(string path, ChecksumAlgorithm algorithm);
    Checksum CalculateChecksum(string path, ChecksumAlgorithm algorithm, long offset, long length);
    /// <summary>
    /// Each Async member ends with an optional state argument that defaults to null. The Async set
    /// covers only some synchronous overloads: for example, Download and Upload have Async forms
    /// only with all five arguments, and ChangeDirectoryUp and Abort have none.
    /// </summary>
    Task DisconnectAsync(object state = null);
    Task LoginAsync(string userName, string password, object state = null);
    Task KeepAliveSessionAsync(object state = null);
    Task<string> ResolvePathAsync(string path, object state = null);
    Task CreateDirectoryAsync(string path, object state = null);
    Task RemoveDirectoryAsync(string path, object state = null);
    Task RenameAsync(string oldPath, string newPath, object state = null);
    Task SetFileDateTimeAsync(string path, DateTime dateTime, object state = null);
    Task DeleteFileAsync(string path, object state = null);
    Task DeleteAsync(string path, TransferMode mode, object state = null);
    Task DeleteAsync(FileSet fileSet, object state = null);
    Task<bool> FileExistsAsync(string path, object state = null);
    Task<bool> DirectoryExistsAsync(string path, object state = null);
    Task<string> GetCurrentDirectoryAsync(object state = null);
    Task<DateTime> GetFileDateTimeAsync(string path, object state = null);
    Task<long> GetFileLengthAsync(string path, object state = null);
    Task<FileSystemItem> GetInfoAsync(string path, bool failIfNotFound, object state = null);
    /// <summary>
    /// The Async stream getters exist only in the origin-and-offset form, so a caller always passes
    /// a SeekOrigin and an offset.
    /// </summary>
    Task<Stream> GetDownloadStreamAsync(string path, SeekOrigin origin, long offset, object state = null);
    Task<Stream> GetUploadStreamAsync(string path, SeekOrigin origin, long offset, object state = null);
    Task<long> GetFileAsync(string remotePath, Stream outputStream, object state = null);
    Task<long> GetFileAsync(string remotePath, Stream outputStream, long remoteOffset, object state = null);
    Task<long> GetFileAsync(string remotePath, string localPath, object state = null);
    Task<long> GetFileAsync(string remotePath, string localPath, long remoteOffset, long localOffset, object state = null);
    Task<long> PutFileAsync(Stream sourceStream, string remotePath, object state = null);
    Task<long> PutFileAsync(Stream sourceStream, string remotePath, long remoteOffset, long length, object state = null);
    Task<long> PutFileAsync(string localPath, string remotePath, object state = null);
    Task<long> PutFileAsync(string localPath, string remotePath, long localOffset, long remoteOffset, long length, object state = null);
    Task DownloadAsync(string remotePath, string localDirectory, TransferMode mode, DataType dataType, ListingFormat existingFiles, object state = null);
    Task DownloadAsync(FileSet fileSet, string localDirectory, DataType dataType, ListingFormat existingFiles, object state = null);
    Task UploadAsync(string localPath, string remoteDirectory, TransferMode mode, DataType dataType, ListingFormat existingFiles, object state = null);
    Task UploadAsync(FileSet fileSet, string remoteDirectory, DataType dataType, ListingFormat existingFiles, object state = null);
    Task<FileSystemItemCollection> GetItemsAsync(string path, TransferMode mode, object state = null);
    Task<FileSystemItemCollection> GetItemsAsync(FileSet fileSet, object state = null);
    Task<FileSystemItemCollection> GetListAsync(object state = null);
    Task<string[]> GetNameListAsync(object state = null);
    Task<string[]> GetRawListAsync(object state = null);
    Task<FileSystemItemCollection> GetListAsync(string path, object state = null);
    Task<string[]> GetNameListAsync(string path, object state = null);
    Task<string[]> GetRawListAsync(string path, object state = null);
}
