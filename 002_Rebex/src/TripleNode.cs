/*
 * Wraps a path, node and directory tuple: the path becomes a NodePath, both nodes are resolved
 * through GetProviderCache, and only Current can be replaced. Setting Current marks the object
 * dirty. CreateSnapshot rebuilds the tuple with the original path and directory, but with the
 * entry handle of Current in the middle slot.
 */
using System;

/// <summary>
/// Holds a path, a replaceable current node and a directory node.
/// </summary>
internal class TripleNode : DirtyEventArgs
{
  private readonly DirectoryNode last;
  private readonly NodePath descriptor;
  private readonly Tuple<INodePath, INode, INode> original;
  private VfsNode current;
  private VfsNode middle;

  internal TripleNode(Tuple<INodePath, INode, INode> original)
  {
    if (original == null)
      throw new ArgumentNullException(nameof(original));

    this.original = original;

    descriptor = original.Item1.ToNodePath();
    Middle = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item2);
    // Current starts null rather than as Middle, which keeps the resolved second node on its own.
    current = null;
    last = VfsNodeExtensions.GetProviderCache<DirectoryNode>(original.Item3);
  }

  public VfsNode Middle
  {
    get { return middle; }
    private set { middle = value; }
  }

  public NodePath Descriptor
  {
    get { return descriptor; }
  }

  public VfsNode Current
  {
    get { return current; }
    set
    {
      current = value;
      MarkDirty();
    }
  }

  public DirectoryNode Last
  {
    get { return last; }
  }

  internal override DirtyEventArgs.ValueBox CreateSnapshot()
  {
    return DirtyEventArgs.ValueBox.Create(Tuple.Create<INodePath, INode, INode>(original.Item1, NullSafeExtensions.GetEntryHandle(Current), original.Item3));
  }
}
