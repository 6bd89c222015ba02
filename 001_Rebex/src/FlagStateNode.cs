/*
 * Wraps a node and boolean pair as tracked event data. Changes to the flag mark the data dirty,
 * and a snapshot rebuilds the pair from the original node and the current flag.
 */
using System;

internal class FlagStateNode : TrackedEventArgs
{
    private readonly Tuple<VfsNode, bool> original;
    private readonly VirtualPath lookup;
    private bool flag;

    internal FlagStateNode(Tuple<VfsNode, bool> original)
    {
        this.original = original;
        // The path info is resolved once here, so Lookup does not follow later changes to the
        // node's path.
        lookup = original.Item1.Path.GetInfo();
        flag = original.Item2;
    }

    public VirtualPath Lookup => lookup;

    public bool Flag
    {
        get => flag;
        set
        {
            flag = value;
            MarkDirty();
        }
    }

    /// <summary>
    /// Only the boolean can differ from the input; the node is always the one passed to the
    /// constructor.
    /// </summary>
    internal override TrackedEventArgs.SnapshotBase CreateSnapshot() =>
        TrackedEventArgs.SnapshotBase.Create(Tuple.Create<VfsNode, bool>(original.Item1, Flag));
}
