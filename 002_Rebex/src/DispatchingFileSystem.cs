/*
 * Forwards session-client operations to a wrapped ISessionClient and routes every one except
 * GetVolumeInfo through a caller-supplied dispatcher delegate. Each operation becomes a
 * Func<object> closure over its arguments. The dispatcher runs that closure and hands back its
 * result, which is then cast to the interface's return type.
 */
using System;

internal class DispatchingFileSystem : ISessionClient {
    private readonly ISessionClient inner;
    /// <summary>
    /// Receives each wrapped operation and returns what that operation returned. If it returns a
    /// value of another type, the casts in the typed members throw InvalidCastException.
    /// </summary>
    private Func<Func<object>, object> dispatcher;

    public DispatchingFileSystem(ISessionClient inner, Func<Func<object>, object> dispatcher) {
        this.inner = inner;
        this.dispatcher = dispatcher;
    }

    IStateReader ISessionClient.EnumerateEntries(string path, string mask) => (IStateReader)this.dispatcher(() => this.inner.EnumerateEntries(path, mask));
    IStreamChannel ISessionClient.OpenHandle(string path, AccessMode access, OpenFlags options) => (IStreamChannel)this.dispatcher(() => this.inner.OpenHandle(path, access, options));
    /// <summary>
    /// Void operations return null so they fit the Func&lt;object&gt; shape, and the dispatcher's
    /// return value is ignored.
    /// </summary>
    void ISessionClient.CreateDirectory(string path) => this.dispatcher(() => { this.inner.CreateDirectory(path); return null; });
    void ISessionClient.RemoveFile(string path) => this.dispatcher(() => { this.inner.RemoveFile(path); return null; });
    void ISessionClient.RemoveDirectory(string path) => this.dispatcher(() => { this.inner.RemoveDirectory(path); return null; });
    FileEntry2 ISessionClient.GetItemInfo(string path) => (FileEntry2)this.dispatcher(() => this.inner.GetItemInfo(path));
    void ISessionClient.SetItemInfo(string path, FileEntry2 item) => this.dispatcher(() => { this.inner.SetItemInfo(path, item); return null; });
    void ISessionClient.CopyItem(string path, string newPath) => this.dispatcher(() => { this.inner.CopyItem(path, newPath); return null; });
    void ISessionClient.MoveItem(string path, string newPath) => this.dispatcher(() => { this.inner.MoveItem(path, newPath); return null; });
    /// <summary>
    /// Calls the inner client directly, without going through the dispatcher.
    /// </summary>
    PathFormat ISessionClient.GetVolumeInfo() => this.inner.GetVolumeInfo();
}
