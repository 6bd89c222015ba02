/*
 * Wraps a node-and-flag tuple so its flag can be edited; setting IsEnabled marks the object dirty,
 * and CreateSnapshot rebuilds a tuple from the original node and the current flag.
 */
using System;

/// <summary>
/// Holds a node together with a flag that can be changed.
/// </summary>
internal class FlaggedNode : DirtyEventArgs
{
  private readonly Tuple<INode, bool> original;
  private readonly NodePath descriptor;
  private bool isEnabled;

  internal FlaggedNode(Tuple<INode, bool> original)
  {
    this.original = original;

    // The path is read once here and stored, not reread later.
    descriptor = original.Item1.FullPath.ToNodePath();
    isEnabled = original.Item2;
  }

  public NodePath Descriptor
  {
    get { return descriptor; }
  }

  public bool IsEnabled
  {
    get { return isEnabled; }
    set
    {
      isEnabled = value;
      MarkDirty();
    }
  }

  internal override DirtyEventArgs.ValueBox CreateSnapshot()
  {
    return DirtyEventArgs.ValueBox.Create(Tuple.Create<INode, bool>(original.Item1, IsEnabled));
  }
}
