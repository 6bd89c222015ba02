/*
 * A stand-alone file system that rejects every operation by throwing FileSystemException2. The
 * only exceptions are a lookup of the root path "/" and the volume format query.
 */
using System;
using Rebex.IO;

internal class RootOnlyFileSystem : ISessionClient {

    /// <summary>
    /// Creates a new exception on each call, and every rejection carries the same response code.
    /// </summary>
    private static Exception CreateNotSupported() => new FileSystemException2(ResponseCode.ojl);

    IStateReader ISessionClient.EnumerateEntries(string path, string mask) => throw CreateNotSupported();
    IStreamChannel ISessionClient.OpenHandle(string path, AccessMode access, OpenFlags options) => throw CreateNotSupported();
    void ISessionClient.CreateDirectory(string path) => throw CreateNotSupported();
    void ISessionClient.RemoveFile(string path) => throw CreateNotSupported();
    void ISessionClient.RemoveDirectory(string path) => throw CreateNotSupported();
    FileEntry2 ISessionClient.GetItemInfo(string path) {
        // Only the exact string "/" matches. Inputs such as "" or "//" fall through and throw.
        if (path == "/") {
            // The root is reported as a directory named "." with every other field null.
            return new FileEntry2(ItemType.Directory, null, ".", null, null, null, null);
        }
        throw CreateNotSupported();
    }
    void ISessionClient.SetItemInfo(string path, FileEntry2 item) => throw CreateNotSupported();
    void ISessionClient.CopyItem(string path, string newPath) => throw CreateNotSupported();
    void ISessionClient.MoveItem(string path, string newPath) => throw CreateNotSupported();
    /// <summary>
    /// Builds a new PathFormat on each call instead of sharing one instance.
    /// </summary>
    PathFormat ISessionClient.GetVolumeInfo() => new PathFormat('/', '/', '/', true, false, new char[] { });
}
