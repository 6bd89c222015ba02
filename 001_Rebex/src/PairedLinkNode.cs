using System;

internal class PairedLinkNode : TrackedEventArgs
{
    private readonly Tuple<VfsNode, NodePath> m_Original;
    private VirtualPath m_LinkPath;
    private VfsNode2 m_ResolvedNode;

    internal PairedLinkNode(Tuple<VfsNode, NodePath> original)
    {
        if (original == null)
        {
            throw new ArgumentNullException(nameof(original));
        }

        m_Original = original;
        // The resolved node is fixed when the node is built and cannot change afterwards. Only the
        // link path can be changed later.
        ResolvedNode = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        // If the original path is null, LinkPath starts as null, and CreateSnapshot then saves a
        // null link path.
        m_LinkPath = original.Item2?.GetInfo();
    }

    /// <summary>
    /// The target node this link refers to.
    /// </summary>
    public VfsNode2 ResolvedNode
    {
        get => m_ResolvedNode;
        private set => m_ResolvedNode = value;
    }

    /// <summary>
    /// Link path.
    /// </summary>
    public VirtualPath LinkPath
    {
        get => m_LinkPath;
        set
        {
            m_LinkPath = value;
            // Each assignment marks the object dirty, even when the new value equals the old one.
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot() => SnapshotBase.Create(Tuple.Create(
            m_Original.Item1, LinkPath?.GetNode()));
}
