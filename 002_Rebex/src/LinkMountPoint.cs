/*
 * Wraps an inner file system and rejects changes that touch mount points. Its handlers inspect the
 * node carried by each inner event and throw FileSystemIsReadOnlyException when that node is a
 * mount point. Dispose detaches all three handlers from Inner.
 */
using System;
using Rebex.IO.FileSystem;

partial class LinkMountPoint : FileSystemProxy
{
    /// <summary>
    /// The {0} placeholder receives the affected node's FullPath.vca.
    /// </summary>
    public const string ChangeMountPointErrorFormat =
        "Could not change mount point (link) " + " - {0}.";

    public override IDocumentEvents Reparent(IDocumentEvents document)
    {
        // Refuses to build a new proxy once this one is disposed.
        EnsureNotDisposed();

        return new LinkMountPoint(document);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Inner.NodeTargetsChanged -= OnNodeTargetsChanged;

            Inner.NodeStateChanged -= OnNodeStateChanged;

            Inner.NamedNodeAdded -= OnNamedNodeAdded;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Target changes are judged by the first tuple item, and named additions by the second.
    /// </summary>
    private void OnNodeTargetsChanged(object sender, CompletableItem<Tuple<INode, INode>> e)
        => ThrowIfMountPoint(e.yyr.Item1);

    private void OnNamedNodeAdded(object sender, CompletableItem<Tuple<string, INode>> e)
        => ThrowIfMountPoint(e.yyr.Item2);

    private void OnNodeStateChanged(object sender, CompletableItem<INode> e)
    {
        INode node = e.yyr;

        // A mount point whose IsMountContext flag is set may change state, so no exception is
        // thrown for it.
        if (node.IsMountPoint && VfsNodeExtensions.IsMountContext(node))
            return;

        ThrowIfMountPoint(node);
    }

    private void ThrowIfMountPoint(INode node)
    {
        if (node.IsMountPoint)
            throw new FileSystemIsReadOnlyException(
                StringFormatter.Format(ChangeMountPointErrorFormat, new object[] { node.FullPath.vca }));
    }
}
