/*
 * Defines the event-argument types raised around virtual file system nodes. DirtyEventArgs records
 * whether a handler changed something. Its TakeSnapshot returns null until the instance is marked
 * dirty; after that it returns whatever CreateSnapshot builds, wrapped in a ValueHolder.
 * CompletableArgs carries a one-way IsComplete flag that handlers set through Complete. The
 * concrete classes unpack a tuple of INode and extra values. Each INode is converted with
 * VfsNodeExtensions.GetProviderCache<VfsNode> and each path through efs, and the results are
 * exposed through properties that only the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

abstract class DirtyEventArgs : EventArgs
{
    bool isDirty;

    internal DirtyEventArgs()
    {
    }

    internal bool IsDirty
    {
        get => this.isDirty;
        private set => this.isDirty = value;
    }

    /// <summary>
    /// The dirty check runs before CreateSnapshot, so a state that no handler touched costs nothing
    /// and yields null.
    /// </summary>
    internal virtual ValueBox TakeSnapshot()
    {
        if (!this.IsDirty) return null;
        return this.CreateSnapshot();
    }

    /// <summary>
    /// No member clears IsDirty, so once it is set, every later TakeSnapshot call builds a fresh
    /// snapshot.
    /// </summary>
    public void Invalidate() => this.MarkDirty();

    internal void MarkDirty() => this.IsDirty = true;
    /// <summary>
    /// The base version returns null, so a dirty instance of a type that does not override this
    /// still yields null from TakeSnapshot.
    /// </summary>
    internal virtual ValueBox CreateSnapshot() => null;
    internal class ValueBox
    {
        /// <summary>
        /// T is inferred from the argument, and the result is typed as the ValueBox base so it can
        /// pass through TakeSnapshot.
        /// </summary>
        public static ValueHolder<T> Create<T>(T value) => new ValueHolder<T> {Value = value};
    }

    internal class ValueHolder<TValue> : ValueBox
    {
        public TValue Value { get; set; }

        /// <summary>
        /// A null holder converts to default(TValue) rather than throwing.
        /// </summary>
        public static implicit operator TValue(ValueHolder<TValue> vfsHolder) => vfsHolder == null ? default : vfsHolder.Value;
    }
}

abstract class CompletableArgs : EventArgs
{
    bool isComplete;

    /// <summary>
    /// IsComplete starts false, and Complete can only set it to true; nothing here resets it.
    /// </summary>
    protected CompletableArgs() => this.IsComplete = false;

    public bool IsComplete
    {
        get => this.isComplete;
        private set => this.isComplete = value;
    }

    public void Complete() => this.IsComplete = true;
}

class ItemPair : CompletableArgs
{
    readonly Tuple<INode, INode> original;
    readonly VfsNode second;
    readonly VfsNode first;

    /// <summary>
    /// Both nodes are converted once at construction; First and Second return those converted
    /// values, not the raw INodes.
    /// </summary>
    internal ItemPair(Tuple<INode, INode> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.original = original;
        this.first = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.second = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item2);
    }

    public VfsNode First
    {
        get => this.first;
    }

    public VfsNode Second
    {
        get => this.second;
    }
}

class ValueWithSettingArgs : TargetArgs
{
    AccessOptions setting;

    /// <summary>
    /// Item1 goes to TargetArgs, which rejects a null node and converts it; Item2 is stored
    /// unchanged.
    /// </summary>
    internal ValueWithSettingArgs(Tuple<INode, AccessOptions> original) : base(original.Item1) => this.Setting = original.Item2;

    public AccessOptions Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }
}

class PathArgs : CompletableArgs
{
    NodePath path;

    internal PathArgs(INodePath path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // The path is converted through efs once here, so later reads of Path return the same
        // NodePath instance.
        this.Path = path.efs();
    }

    public NodePath Path
    {
        get => this.path;
        private set => this.path = value;
    }
}

class PathListArgs : CompletableArgs
{
    IEnumerable<NodePath> paths;

    internal PathListArgs(IEnumerable<INodePath> nodePaths)
    {
        if (nodePaths == null) throw new ArgumentNullException(nameof(nodePaths));
        // Select is lazy, so efs runs again on every enumeration of Paths, and the source sequence
        // is read at that point rather than here.
        this.Paths = nodePaths.Select(nodePath => nodePath.efs());
    }

    public IEnumerable<NodePath> Paths
    {
        get => this.paths;
        private set => this.paths = value;
    }
}

class NamedItemArgs : CompletableArgs
{
    Tuple<string, INode> original;
    string name;
    VfsNode item;

    internal NamedItemArgs(Tuple<string, INode> original)
    {
        this.original = original;
        // Item is converted from the node, and Name is taken verbatim from Item1.
        this.Item = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item2);
        this.Name = original.Item1;
    }

    public string Name
    {
        get => this.name;
        private set => this.name = value;
    }

    public VfsNode Item
    {
        get => this.item;
        private set => this.item = value;
    }
}

class SettingArgs : TargetArgs
{
    NodeInfo setting;

    internal SettingArgs(Tuple<INode, NodeInfo> original) : base(original.Item1) => this.Setting = original.Item2;

    public NodeInfo Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }
}

class SettingValueArgs : TargetArgs
{
    NodeAttributes setting;

    internal SettingValueArgs(Tuple<INode, NodeAttributes> original) : base(original.Item1) => this.Setting = original.Item2;

    public NodeAttributes Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }
}

class SettingHolderArgs : TargetArgs
{
    NodeInfo setting;

    internal SettingHolderArgs(Tuple<INode, NodeInfo> original) : base(original.Item1) => this.Setting = original.Item2;

    public NodeInfo Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }
}

class OptionArgs : TargetArgs
{
    FileTimes option;

    internal OptionArgs(Tuple<INode, FileTimes> original) : base(original.Item1) => this.Option = original.Item2;

    public FileTimes Option
    {
        get => this.option;
        private set => this.option = value;
    }
}

/// <summary>
/// Base for the argument types that target a single node; subclasses pass their tuple's Item1 to
/// it.
/// </summary>
class TargetArgs : CompletableArgs
{
    VfsNode target;

    internal TargetArgs(INode value)
    {
        // A null node throws before conversion, so Target is set only from a non-null INode.
        if (value == null) throw new ArgumentNullException(nameof(value));
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(value);
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }
}
