/*
 * Exposes an OriginalFileSystem through IFileSystem by resolving each path argument against the
 * provider's root path, which the constructor reads once, and then forwarding the call. Only the
 * path strings are changed: modes, masks, infos and results pass to and from the wrapped file
 * system as given. GetPathSettings is forwarded without any path work.
 */
using System;

internal class FsToVfsAdapter : IFileSystem
{
    private readonly OriginalFileSystem _originalFileSystem;
    /// <summary>
    /// Taken from the provider's root node at construction; ResolvePath resolves every incoming
    /// path against this value.
    /// </summary>
    private readonly NodePath _rootPath;

    public FsToVfsAdapter(OriginalFileSystem originalFsToVfsAdapter)
    {
        if (originalFsToVfsAdapter is null) throw new ArgumentNullException(nameof(originalFsToVfsAdapter));

        _originalFileSystem = originalFsToVfsAdapter;
        // The explicit cast throws InvalidCastException when the provider does not implement
        // INodeQuery, so a mismatched provider fails at construction rather than on the first
        // call.
        _rootPath = ((INodeQuery)_originalFileSystem.Provider).Root().Path;
    }

    public EntryEnumerator EnumerateItems(string path, string mask)
    {
        string normalizedPath = this.ResolvePath(path);
        return _originalFileSystem.EnumerateItems(normalizedPath, mask);
    }

    public FileHandle OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
    {
        string normalizedPath = this.ResolvePath(path);
        return _originalFileSystem.OpenFile(normalizedPath, mode, access);
    }

    public void CreateDirectory(string path)
    {
        string normalizedPath = this.ResolvePath(path);
        _originalFileSystem.CreateDirectory(normalizedPath);
    }

    public void DeleteFile(string path)
    {
        string normalizedPath = this.ResolvePath(path);
        _originalFileSystem.DeleteFile(normalizedPath);
    }

    public void DeleteDirectory(string path)
    {
        string normalizedPath = this.ResolvePath(path);
        _originalFileSystem.DeleteDirectory(normalizedPath);
    }

    public ItemInfo GetItemInfo(string path)
    {
        string normalizedPath = this.ResolvePath(path);
        return _originalFileSystem.GetItemInfo(normalizedPath);
    }

    public void SetItemInfo(string path, ItemInfo info)
    {
        string normalizedPath = this.ResolvePath(path);
        _originalFileSystem.SetItemInfo(normalizedPath, info);
    }

    public void CopyFile(string sourceName, string destName)
    {
        // Both names are resolved separately against the same root, so a relative destination is
        // treated exactly like a relative source.
        string normalizedSourceName = this.ResolvePath(sourceName);
        string normalizedDestName = this.ResolvePath(destName);
        _originalFileSystem.CopyFile(normalizedSourceName, normalizedDestName);
    }

    public void MoveDirectory(string sourceName, string destName)
    {
        string normalizedSourceName = this.ResolvePath(sourceName);
        string normalizedDestName = this.ResolvePath(destName);
        _originalFileSystem.MoveDirectory(normalizedSourceName, normalizedDestName);
    }

    public IItemEnumerator2 GetPathSettings() => _originalFileSystem.GetPathSettings();

    private string ResolvePath(string path) => PathHelpers.ResolveAgainst(path, _rootPath).FullPath;
}
