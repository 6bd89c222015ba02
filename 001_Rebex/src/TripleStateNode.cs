/*
 * Wraps a path and two nodes as tracked event data. The path is resolved to lookup info, the
 * second node is exposed as a cached VfsNode2, and the third as a cached FileNode. Value starts as
 * null whatever the input holds, and setting it marks the data dirty. A snapshot keeps the
 * original path and third node and puts the converted Value in the middle position.
 */
using System;

internal class TripleStateNode : TrackedEventArgs
{
    private readonly FileNode third;
    private readonly VirtualPath lookup;
    private readonly Tuple<NodePath, VfsNode, VfsNode> original;
    private VfsNode2 value;
    private VfsNode2 second;

    internal TripleStateNode(Tuple<NodePath, VfsNode, VfsNode> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.original = original;
        // The path info is computed once at construction, so Lookup does not change later.
        lookup = original.Item1.GetInfo();
        Second = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item2);
        // Value is not taken from original.Item2; it stays null until a caller sets it.
        value = null;
        third = VfsNodeExtensions.GetCachedFor<FileNode>(original.Item3);
    }

    public VfsNode2 Second
    {
        get => second;
        private set => second = value;
    }

    public VirtualPath Lookup => lookup;

    public VfsNode2 Value
    {
        get => value;
        set
        {
            this.value = value;
            MarkDirty();
        }
    }

    public FileNode Third => third;

    /// <summary>
    /// The middle position comes from Value, not Second, so original.Item2 is replaced by whatever
    /// was last assigned to Value.
    /// </summary>
    internal override TrackedEventArgs.SnapshotBase CreateSnapshot() =>
        TrackedEventArgs.SnapshotBase.Create(Tuple.Create<NodePath, VfsNode, VfsNode>(original.Item1, ItemFactory.ToVfsNode(Value), original.Item3));
}
