/*
 * Wraps a pair of nodes and resolves both through GetProviderCache; only First can be replaced,
 * and setting it marks the object dirty. CreateSnapshot rebuilds the pair from the entry handle of
 * First and the original second node.
 */
using System;

/// <summary>
/// Holds a pair of nodes whose first node can be replaced.
/// </summary>
internal class TuplePairNode : DirtyEventArgs
{
  private readonly Tuple<INode, INode> original;
  private readonly VfsNode second;
  private VfsNode first;

  internal TuplePairNode(Tuple<INode, INode> original)
  {
    if (original == null)
      throw new ArgumentNullException(nameof(original));

    this.original = original;

    // The first node's CacheValue is cleared before GetProviderCache resolves it; the second
    // node's is left as it is.
    original.Item1.CacheValue = null;
    first = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
    second = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item2);
  }

  public VfsNode Second
  {
    get { return second; }
  }

  public VfsNode First
  {
    get { return first; }
    set
    {
      first = value;
      MarkDirty();
    }
  }

  internal override DirtyEventArgs.ValueBox CreateSnapshot()
  {
    return DirtyEventArgs.ValueBox.Create(Tuple.Create<INode, INode>(NullSafeExtensions.GetEntryHandle(First), original.Item2));
  }
}
