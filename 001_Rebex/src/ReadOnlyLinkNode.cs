using Rebex.IO.FileSystem;
using System;

internal partial class ReadOnlyLinkNode : ProviderWrapper
{
    /// <summary>
    /// Used for the message when a link node would be changed. The placeholder takes the node's
    /// path text.
    /// </summary>
    public const string ReadOnlyErrorFormat = "Could not change mount point (link)  - {0}.";

    public override INodeContainer WrapProvider(INodeContainer provider)
    {
        EnsureNotDisposed();
        // Each wrapped provider gets its own link guard. A disposed wrapper refuses to wrap.
        return new ReadOnlyLinkNode(provider);
    }

    protected override void Dispose(bool disposing)
    {
        // Handlers are detached only on explicit dispose, so the wrapped provider stops calling
        // into this object.
        if (disposing)
        {
            WrappedProvider.ItemAdded2 -= OnNodeScanned;
            WrappedProvider.PairChanged -= OnNodesConnected;
            WrappedProvider.EntryChanged -= OnPropertyChanged;
        }
        base.Dispose(disposing);
    }

    private void OnNodesConnected(object sender, ActivatableHolder<Tuple<VfsNode, VfsNode>> e)
    {
        ThrowIfLink(e.Value.Item1);
    }

    private void OnPropertyChanged(object sender, ActivatableHolder<Tuple<string, VfsNode>> e)
    {
        ThrowIfLink(e.Value.Item2);
    }

    private void OnNodeScanned(object sender, ActivatableHolder<VfsNode> e)
    {
        VfsNode node = e.Value;
        // A scan of a mounted link is allowed. Any other read-only node fails the scan.
        if (node.IsDirectory && node.IsMounted())
        {
            return;
        }
        ThrowIfLink(node);
    }

    private void ThrowIfLink(VfsNode node)
    {
        if (node.IsDirectory)
        {
            throw new FileSystemIsReadOnlyException(StringFormatter.Format(ReadOnlyErrorFormat, node.Path.FullPath));
        }
    }
}
