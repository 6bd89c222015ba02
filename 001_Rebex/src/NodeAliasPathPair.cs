/*
 * Pairs a node with its alias path in one immutable object with value-based Equals, GetHashCode
 * and ToString.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class NodeAliasPathPair<TNode, TAliasPath>
{
    /// <summary>
    /// Hidden in debugger displays; the Node property shows the same value.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TNode node;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TAliasPath aliasPath;

    [DebuggerHidden]
    public NodeAliasPathPair(TNode node, TAliasPath aliasPath)
    {
        this.node = node;
        this.aliasPath = aliasPath;
    }

    public TNode Node => this.node;

    public TAliasPath AliasPath => this.aliasPath;

    /// <summary>
    /// Two pairs are equal only when the node and the alias path both match under their type's
    /// default comparer.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is NodeAliasPathPair<TNode, TAliasPath> other
        && EqualityComparer<TNode>.Default.Equals(this.node, other.node)
        && EqualityComparer<TAliasPath>.Default.Equals(this.aliasPath, other.aliasPath);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-648572785 * -1521134295 + EqualityComparer<TNode>.Default.GetHashCode(this.node)) * -1521134295
            + EqualityComparer<TAliasPath>.Default.GetHashCode(this.aliasPath));

    /// <summary>
    /// Prints "{ Node = n, AliasPath = p }", showing a null field as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ Node = {0}, AliasPath = {1} }}", this.node?.ToString(), this.aliasPath?.ToString());
}
