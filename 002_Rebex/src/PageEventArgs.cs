/*
 * Mutable event states built on DirtyEventArgs. Each class keeps the original tuple handed to the
 * event and exposes its nodes converted with GetProviderCache. It lets handlers replace one value
 * through a setter that calls MarkDirty. CreateSnapshot rebuilds a tuple with the original layout:
 * untouched slots come straight from the stored tuple, and replaced VfsNode values are mapped back
 * through NullSafeExtensions.GetEntryHandle. The caller therefore gets null from TakeSnapshot when
 * nothing changed, and otherwise a ValueHolder carrying the rewritten tuple. Several classes keep
 * the converted node read-only and take the replacement in a separate PendingTarget or
 * TargetOverride slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

class ItemSettingState : DirtyEventArgs
{
    /// <summary>
    /// The original tuple is kept so the snapshot can reuse its INode rather than converting Target
    /// back.
    /// </summary>
    readonly Tuple<INode, NodeAttributes> immutable;
    NodeAttributes setting;
    VfsNode target;

    internal ItemSettingState(Tuple<INode, NodeAttributes> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.setting = original.Item2;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public NodeAttributes Setting
    {
        get => this.setting;
        set
        {
            this.setting = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// For example, an original (node, A) whose Setting is changed to B snapshots as (node, B).
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(this.immutable.Item1, this.Setting));
}

class ItemSourceState : DirtyEventArgs
{
    readonly Tuple<INode, SearchScope, IEnumerable<INode>> originalTuple;
    IEnumerable<VfsNode> targets;
    SearchScope setting;
    VfsNode target;

    /// <summary>
    /// When Item3 is null, Targets stays null. Otherwise the Select is lazy, so the conversion
    /// repeats on each enumeration.
    /// </summary>
    internal ItemSourceState(Tuple<INode, SearchScope, IEnumerable<INode>> originalTuple)
    {
        if (originalTuple == null) throw new ArgumentNullException(nameof(originalTuple));
        this.originalTuple = originalTuple;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(originalTuple.Item1);
        this.Setting = originalTuple.Item2;
        this.targets = originalTuple.Item3?.Select(node => VfsNodeExtensions.GetProviderCache<VfsNode>(node));
    }

    /// <summary>
    /// Setting has only a private setter, so Targets is the only value a handler can replace here.
    /// </summary>
    public SearchScope Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public IEnumerable<VfsNode> Targets
    {
        get => this.targets;
        set
        {
            this.targets = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// Target and scope come from the original tuple. The third slot is a lazy mapping over
    /// whatever sequence Targets holds now, so it is evaluated only when the caller enumerates it.
    /// </summary>
    internal override ValueBox CreateSnapshot()
    {
        var target = this.originalTuple.Item1;
        var setting = this.originalTuple.Item2;
        return ValueBox.Create(Tuple.Create(target, setting, this.targets.Select(node => NullSafeExtensions.GetEntryHandle(node))));
    }
}

class OptionSettingState : DirtyEventArgs
{
    readonly Tuple<INode, AccessOptions, NodeInfo> immutable;
    NodeInfo setting;
    AccessOptions option;
    VfsNode target;

    /// <summary>
    /// Only Setting can be replaced later; the node and the AccessOptions are fixed at
    /// construction.
    /// </summary>
    internal OptionSettingState(Tuple<INode, AccessOptions, NodeInfo> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.Option = original.Item2;
        this.setting = original.Item3;
    }

    public AccessOptions Option
    {
        get => this.option;
        private set => this.option = value;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public NodeInfo Setting
    {
        get => this.setting;
        set
        {
            this.setting = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// The node and options come from the original tuple; only the third slot reflects a handler's
    /// change.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(this.immutable.Item1, this.immutable.Item2, this.Setting));
}

class ItemCounterState : DirtyEventArgs
{
    readonly Tuple<INode, long> immutable;
    long count;
    VfsNode target;

    internal ItemCounterState(Tuple<INode, long> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.count = original.Item2;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    /// <summary>
    /// For example, an original (node, 10) with Count set to 25 snapshots as (node, 25).
    /// </summary>
    public long Count
    {
        get => this.count;
        set
        {
            this.count = value;
            this.MarkDirty();
        }
    }

    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(this.immutable.Item1, this.Count));
}

class PathItemState : DirtyEventArgs
{
    readonly Tuple<INodePath, INode> originalTuple;
    VfsNode target;

    internal PathItemState(Tuple<INodePath, INode> originalValue)
    {
        if (originalValue == null) throw new ArgumentNullException(nameof(originalValue));
        this.originalTuple = originalValue;
        this.target = VfsNodeExtensions.GetProviderCache<VfsNode>(originalValue.Item2);
    }

    /// <summary>
    /// Recomputed through efs on every read instead of being cached.
    /// </summary>
    public NodePath Path
    {
        get => this.originalTuple.Item1.efs();
    }

    public VfsNode Target
    {
        get => this.target;
        set
        {
            this.target = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// The original INodePath is reused as is; only the target slot is mapped back from the
    /// replaced VfsNode.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(this.originalTuple.Item1, NullSafeExtensions.GetEntryHandle(this.Target)));
}

class PathListState : DirtyEventArgs
{
    readonly Tuple<IEnumerable<INodePath>, IEnumerable<INode>> originalTuple;
    IEnumerable<VfsNode> targets;

    internal PathListState(Tuple<IEnumerable<INodePath>, IEnumerable<INode>> originalTuple)
    {
        if (originalTuple == null) throw new ArgumentNullException(nameof(originalTuple));
        this.originalTuple = originalTuple;
        // ToArray converts the nodes once here, unlike ItemSourceState, which converts lazily; a
        // null Item2 leaves Targets null.
        this.targets = originalTuple.Item2?.Select(node => VfsNodeExtensions.GetProviderCache<VfsNode>(node)).ToArray();
    }

    public IEnumerable<NodePath> Paths
    {
        // Lazy: efs runs over the original paths on every enumeration.
        get => this.originalTuple.Item1.Select(path => path.efs());
    }

    public IEnumerable<VfsNode> Targets
    {
        get => this.targets;
        set
        {
            this.targets = value;
            this.MarkDirty();
        }
    }

    internal override ValueBox CreateSnapshot()
    {
        var paths = this.originalTuple.Item1;
        return ValueBox.Create(Tuple.Create(paths, this.targets.Select(node => NullSafeExtensions.GetEntryHandle(node))));
    }
}

class ItemOptionState : DirtyEventArgs
{
    readonly Tuple<INode, FileTimes> immutable;
    FileTimes option;
    VfsNode target;

    internal ItemOptionState(Tuple<INode, FileTimes> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.option = original.Item2;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public FileTimes Option
    {
        get => this.option;
        set
        {
            this.option = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// Pairs the original node with the current Option value.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(this.immutable.Item1, this.Option));
}

/// <summary>
/// TargetState supplies the converted first node and its dirtying Target setter; this class adds a
/// read-only second node.
/// </summary>
class ItemPairSnapshot : TargetState
{
    readonly Tuple<INode, INode> immutable;
    VfsNode target2;

    internal ItemPairSnapshot(Tuple<INode, INode> original) : base(original.Item1)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.Target2 = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item2);
    }

    public VfsNode Target2
    {
        get => this.target2;
        private set => this.target2 = value;
    }

    /// <summary>
    /// Only the first slot can change, because Target2 has no public setter; the second slot is the
    /// original INode.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(NullSafeExtensions.GetEntryHandle(this.Target), this.immutable.Item2));
}

class NamedTargetState : DirtyEventArgs
{
    readonly Tuple<string, INode> immutable;
    VfsNode targetOverride;
    VfsNode target;
    string name;

    internal NamedTargetState(Tuple<string, INode> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.Name = original.Item1;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item2);
        this.targetOverride = null;
    }

    /// <summary>
    /// Uses the node's own FileName as the name.
    /// </summary>
    internal NamedTargetState(INode node) : this(Tuple.Create(node.FileName, node))
    {
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    /// <summary>
    /// Starts null and is separate from Target. The snapshot uses only this value, so a snapshot
    /// taken after Invalidate alone passes null to GetEntryHandle.
    /// </summary>
    public VfsNode TargetOverride
    {
        get => this.targetOverride;
        set
        {
            this.targetOverride = value;
            this.MarkDirty();
        }
    }

    public string Name
    {
        get => this.name;
        private set => this.name = value;
    }

    /// <summary>
    /// Name never changes after construction, so the first slot always matches the original tuple.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(this.Name, NullSafeExtensions.GetEntryHandle(this.TargetOverride)));
}

class TargetSettingState : DirtyEventArgs
{
    readonly Tuple<INode, NodeInfo> immutable;
    VfsNode pendingTarget;
    VfsNode target;
    NodeInfo setting;

    /// <summary>
    /// Target and Setting are fixed; a handler changes the outcome only through PendingTarget.
    /// </summary>
    internal TargetSettingState(Tuple<INode, NodeInfo> original)
    {
        this.immutable = original;
        this.Setting = this.immutable.Item2;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.pendingTarget = null;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public NodeInfo Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }

    public VfsNode PendingTarget
    {
        get => this.pendingTarget;
        set
        {
            this.pendingTarget = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// The snapshot's first slot is the pending replacement, not Target, and the NodeInfo comes
    /// from the original tuple.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(NullSafeExtensions.GetEntryHandle(this.PendingTarget), this.immutable.Item2));
}

class ObjectOptionState : DirtyEventArgs
{
    readonly Tuple<INode, NodeAttributes> immutable;
    VfsNode pendingTarget;
    /// <summary>
    /// Holds the converted node typed as object; it is not used in the snapshot.
    /// </summary>
    object extra;
    NodeAttributes option;

    internal ObjectOptionState(Tuple<INode, NodeAttributes> original)
    {
        this.immutable = original;
        this.Option = this.immutable.Item2;
        this.Extra = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.pendingTarget = null;
    }

    public object Extra
    {
        get => this.extra;
        private set => this.extra = value;
    }

    public NodeAttributes Option
    {
        get => this.option;
        private set => this.option = value;
    }

    public VfsNode PendingTarget
    {
        get => this.pendingTarget;
        set
        {
            this.pendingTarget = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// As in TargetSettingState, the snapshot pairs the mapped PendingTarget with the original
    /// attributes.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(NullSafeExtensions.GetEntryHandle(this.PendingTarget), this.immutable.Item2));
}

class TargetSettingSnapshot : DirtyEventArgs
{
    readonly Tuple<INode, NodeInfo> immutable;
    VfsNode pendingTarget;
    VfsNode target;
    NodeInfo setting;

    internal TargetSettingSnapshot(Tuple<INode, NodeInfo> original)
    {
        // Same construction as TargetSettingState: Setting and Target are fixed, and PendingTarget
        // starts null.
        this.immutable = original;
        this.Setting = this.immutable.Item2;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.pendingTarget = null;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public NodeInfo Setting
    {
        get => this.setting;
        private set => this.setting = value;
    }

    public VfsNode PendingTarget
    {
        get => this.pendingTarget;
        set
        {
            this.pendingTarget = value;
            this.MarkDirty();
        }
    }

    internal override ValueBox CreateSnapshot() => ValueBox.Create(Tuple.Create(NullSafeExtensions.GetEntryHandle(this.PendingTarget), this.immutable.Item2));
}

class TargetOptionSnapshot : DirtyEventArgs
{
    readonly Tuple<INode, FileTimes> immutable;
    VfsNode pendingTarget;
    VfsNode target;
    FileTimes option;

    internal TargetOptionSnapshot(Tuple<INode, FileTimes> original)
    {
        this.immutable = original;
        this.Option = this.immutable.Item2;
        this.Target = VfsNodeExtensions.GetProviderCache<VfsNode>(original.Item1);
        this.pendingTarget = null;
    }

    public VfsNode Target
    {
        get => this.target;
        private set => this.target = value;
    }

    public FileTimes Option
    {
        get => this.option;
        private set => this.option = value;
    }

    public VfsNode PendingTarget
    {
        get => this.pendingTarget;
        set
        {
            this.pendingTarget = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// Builds the holder directly with an explicit Tuple&lt;INode, FileTimes&gt; type, so
    /// GetEntryHandle's result must be an INode here.
    /// </summary>
    internal override ValueBox CreateSnapshot() => new ValueHolder<Tuple<INode, FileTimes>> {Value = Tuple.Create(NullSafeExtensions.GetEntryHandle(this.PendingTarget), this.immutable.Item2)};
}

class TargetState : DirtyEventArgs
{
    readonly INode immutable;
    VfsNode target;

    internal TargetState(INode original)
    {
        // A null node throws before conversion; the raw INode is kept alongside the converted
        // Target.
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.immutable = original;
        this.target = VfsNodeExtensions.GetProviderCache<VfsNode>(original);
    }

    public VfsNode Target
    {
        get => this.target;
        set
        {
            this.target = value;
            this.MarkDirty();
        }
    }

    /// <summary>
    /// The snapshot is the current Target mapped back through GetEntryHandle, without wrapping it
    /// in a tuple.
    /// </summary>
    internal override ValueBox CreateSnapshot() => ValueBox.Create(NullSafeExtensions.GetEntryHandle(this.Target));
}
