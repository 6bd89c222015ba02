/*
 * Wraps a pair of nodes as tracked event data and exposes each node through its cached VfsNode2
 * form. Only the first item can be replaced, and replacing it marks the data dirty. A snapshot
 * converts the current first item back to a VfsNode and pairs it with the original second node.
 */
using System;

internal class PairStateNode : TrackedEventArgs
{
    private readonly Tuple<VfsNode, VfsNode> original;
    private readonly VfsNode2 secondItem;
    private VfsNode2 firstItem;

    internal PairStateNode(Tuple<VfsNode, VfsNode> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.original = original;
        // Clears the first node's user data before its cached form is looked up. The second node's
        // user data is left as it is.
        original.Item1.UserData = null;
        firstItem = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        secondItem = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item2);
    }

    public VfsNode2 SecondItem => secondItem;

    public VfsNode2 FirstItem
    {
        get => firstItem;
        set
        {
            firstItem = value;
            MarkDirty();
        }
    }

    /// <summary>
    /// The second position uses original.Item2 and not SecondItem, so the second node always passes
    /// through unchanged.
    /// </summary>
    internal override TrackedEventArgs.SnapshotBase CreateSnapshot() =>
        TrackedEventArgs.SnapshotBase.Create(Tuple.Create<VfsNode, VfsNode>(ItemFactory.ToVfsNode(FirstItem), original.Item2));
}
