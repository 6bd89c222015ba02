using System;
using System.Linq;

/// <summary>
/// Base for hook arguments whose handlers may replace a value. Only a dirty instance yields a
/// snapshot, so callers can tell "unchanged" (null) from "replaced".
/// </summary>
abstract class TrackedEventArgs : EventArgs
{
    private bool changed;

    internal TrackedEventArgs()
    {
    }

    internal bool IsDirty
    {
        get => changed;
        private set => changed = value;
    }

    // Creates a wrapper container with changed contents
    internal virtual SnapshotBase TakeSnapshot()
    {
        if (!IsDirty) return null;
        return CreateSnapshot();
    }

    /// <summary>
    /// Public entry for handlers. Lets them flag a change made inside a value they got from a
    /// getter, which no setter sees.
    /// </summary>
    public void MarkChanged()
    {
        MarkDirty();
    }

    /// <summary>
    /// One-way: nothing here clears the flag, so a snapshot stays due once any setter has run.
    /// </summary>
    internal void MarkDirty()
    {
        IsDirty = true;
    }

    /// <summary>
    /// Create a wrapper container with changed contents
    /// </summary>
    /// <returns></returns>
    internal virtual SnapshotBase CreateSnapshot()
    {
        return null;
    }

    internal class SnapshotBase
    {
        /// <summary>
        /// Type inference on T fixes the holder's type argument. The snapshot's tuple type must
        /// match what the consumer casts back to.
        /// </summary>
        public static SnapshotHolder<T> Create<T>(T value)
        {
            return new SnapshotHolder<T>
            {
                Value = value
            };
        }
    }

    internal class SnapshotHolder<T> : SnapshotBase
    {
        private T value;

        public T Value { get => value; set => this.value = value; }

        /// <summary>
        /// A null holder converts to default(T), so an unchanged TakeSnapshot result (null) can be
        /// assigned straight to a T variable.
        /// </summary>
        public static implicit operator T(SnapshotHolder<T> vfsHolder)
        {
            if (ReferenceEquals(vfsHolder, null)) return default(T);
            return vfsHolder.Value;
        }
    }
}

/// <summary>
/// Only SecondValue is replaceable. The snapshot always reuses the original node, not FirstValue.
/// </summary>
class PairSnapshotArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, NodeAttributes> originalValue;
    private NodeAttributes value;
    private VfsNode2 firstValue;

    internal PairSnapshotArgs(Tuple<VfsNode, NodeAttributes> original)
    {
        // Rejected up front because the constructor and CreateSnapshot dereference the tuple.
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        FirstValue = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.value = original.Item2;
    }

    public VfsNode2 FirstValue
    {
        get => firstValue;
        private set => firstValue = value;
    }

    public NodeAttributes SecondValue
    {
        get => value;
        set
        {
            this.value = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        // Item1 is the original VfsNode, not FirstValue, because FirstValue has no setter.
        return SnapshotBase.Create(Tuple.Create(originalValue.Item1, SecondValue));
    }
}

class TripleSelectArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>> originalTuple;
    private System.Collections.Generic.IEnumerable<VfsNode2> items;
    private NodeKind key;
    private VfsNode2 primary;

    internal TripleSelectArgs(Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>> originalTuple)
    {
        if (originalTuple == null) throw new ArgumentNullException(nameof(originalTuple));

        this.originalTuple = originalTuple;
        Primary = VfsNodeExtensions.GetCachedFor<VfsNode2>(originalTuple.Item1);
        Key = originalTuple.Item2;
        // Deferred Select: nodes are mapped each time Items is enumerated, not once here. A null
        // Item3 leaves Items null.
        this.items = originalTuple.Item3?.Select(n => VfsNodeExtensions.GetCachedFor<VfsNode2>(n));
    }

    public NodeKind Key
    {
        get => key;
        private set => key = value;
    }

    public VfsNode2 Primary
    {
        get => primary;
        private set => primary = value;
    }

    public System.Collections.Generic.IEnumerable<VfsNode2> Items
    {
        get => items;
        set
        {
            this.items = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        var node = originalTuple.Item1;
        var kind = originalTuple.Item2;
        var n = this.items;
        // Also deferred. ItemFactory.ToNode runs when the consumer enumerates the result, against
        // whatever sequence Items held at snapshot time.
        return SnapshotBase.Create(Tuple.Create(node, kind, n.Select(i => ItemFactory.ToVfsNode(i))));
    }
}

/// <summary>
/// Only Option is replaceable. Node and access options come from the original tuple in the
/// snapshot.
/// </summary>
class TripleKeyArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, AccessOptions, FileContent> originalValue;
    private FileContent option;
    private AccessOptions path;
    private VfsNode2 primary;

    internal TripleKeyArgs(Tuple<VfsNode, AccessOptions, FileContent> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        Primary = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        Path = original.Item2;
        this.option = original.Item3;
    }

    public AccessOptions Path
    {
        get => path;
        private set => path = value;
    }

    public VfsNode2 Primary
    {
        get => primary;
        private set => primary = value;
    }

    public FileContent Option
    {
        get => option;
        set
        {
            option = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(originalValue.Item1, originalValue.Item2, Option));
    }
}

/// <summary>
/// Offset may be set to any long. No range is enforced here.
/// </summary>
class OffsetArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, long> originalValue;

    private long value;
    private VfsNode2 primary;

    internal OffsetArgs(Tuple<VfsNode, long> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        Primary = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.value = original.Item2;
    }

    public VfsNode2 Primary
    {
        get => primary;
        private set => primary = value;
    }

    public long Offset
    {
        get => value;
        set
        {
            this.value = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(originalValue.Item1, Offset));
    }

}

/// <summary>
/// Lookup is recomputed from the original path on every read. Only Current feeds the snapshot's
/// node slot.
/// </summary>
class ValueLookupArgs : TrackedEventArgs
{
    private readonly Tuple<NodePath, VfsNode> originalValue;

    private VfsNode2 value;

    internal ValueLookupArgs(Tuple<NodePath, VfsNode> originalValue)
    {
        if (originalValue == null) throw new ArgumentNullException(nameof(originalValue));

        this.originalValue = originalValue;
        this.value = VfsNodeExtensions.GetCachedFor<VfsNode2>(originalValue.Item2);
    }

    public VirtualPath Lookup => originalValue.Item1.GetInfo();

    public VfsNode2 Current
    {
        get => value;
        set
        {
            this.value = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        // Current is converted back to a VfsNode. The path stays the original NodePath, not the
        // VirtualPath exposed by Lookup.
        return SnapshotBase.Create(Tuple.Create(originalValue.Item1, ItemFactory.ToVfsNode(Current)));
    }
}

class CollectionPairArgs : TrackedEventArgs
{
    private readonly Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>> originalTuple;
    private System.Collections.Generic.IEnumerable<VfsNode2> value;

    internal CollectionPairArgs(Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>> originalTuple)
    {
        if (originalTuple == null) throw new ArgumentNullException(nameof(originalTuple));

        this.originalTuple = originalTuple;
        // ToArray materializes the mapping once, unlike TripleSelectArgs. Repeated enumeration
        // returns the same VfsNode2 instances. A null Item2 leaves Items null.
        this.value = originalTuple.Item2?.Select(n => VfsNodeExtensions.GetCachedFor<VfsNode2>(n)).ToArray();
    }

    /// <summary>
    /// Deferred: path conversion runs on each enumeration.
    /// </summary>
    public System.Collections.Generic.IEnumerable<VirtualPath> Paths => originalTuple.Item1.Select(p => p.GetInfo());

    public System.Collections.Generic.IEnumerable<VfsNode2> Items
    {
        get => value;
        set
        {
            this.value = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        var t = originalTuple.Item1;
        var n = this.value;
        // Paths go back as the original NodePath sequence. Only the node list reflects handler
        // changes.
        return SnapshotBase.Create(Tuple.Create(t, n.Select(i => ItemFactory.ToVfsNode(i))));
    }
}

class KeyPairArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, FileTimes> originalValue;
    private FileTimes key;
    private VfsNode2 primary;

    internal KeyPairArgs(Tuple<VfsNode, FileTimes> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        Primary = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.key = original.Item2;
    }

    public VfsNode2 Primary
    {
        get => primary;
        private set => primary = value;
    }

    public FileTimes Key
    {
        get => key;
        set
        {
            key = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(originalValue.Item1, Key));
    }
}

/// <summary>
/// Read-only pair: nothing to replace. A handler can only raise the flag.
/// </summary>
class ReadOnlyPairArgs : FlaggedEventArgs
{
    private readonly Tuple<VfsNode, VfsNode> originalValue;
    private readonly VfsNode2 secondary;
    private readonly VfsNode2 primary;

    internal ReadOnlyPairArgs(Tuple<VfsNode, VfsNode> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        this.primary = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.secondary = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item2);
    }

    public VfsNode2 Primary => primary;

    public VfsNode2 Secondary => secondary;
}

/// <summary>
/// Base for hooks where a handler signals by flag instead of replacing a value. The flag only ever
/// goes from false to true.
/// </summary>
abstract class FlaggedEventArgs : EventArgs
{
    private bool flagged;

    protected FlaggedEventArgs()
    {
        IsFlagged = false;
    }

    public bool IsFlagged
    {
        get => flagged;
        private set => flagged = value;
    }

    public void MarkFlagged()
    {
        IsFlagged = true;
    }
}

class TaggedNodeArgs : NodeArgs
{
    private AccessOptions tag;

    /// <summary>
    /// The tuple is dereferenced before the base constructor runs, so its own null check cannot
    /// fire for a null tuple.
    /// </summary>
    internal TaggedNodeArgs(Tuple<VfsNode, AccessOptions> value) : base(value.Item1)
    {
        Tag = value.Item2;
    }

    public AccessOptions Tag
    {
        get => tag;
        private set => tag = value;
    }
}

class PathArgs : FlaggedEventArgs
{
    private VirtualPath path;

    internal PathArgs(NodePath path)
    {
        Path = path.GetInfo();
        if (path == null) throw new ArgumentNullException(nameof(path));
    }

    public VirtualPath Path
    {
        get => path;
        private set => path = value;
    }
}

class NodePathsArgs : FlaggedEventArgs
{
    private System.Collections.Generic.IEnumerable<VirtualPath> paths;

    internal NodePathsArgs(System.Collections.Generic.IEnumerable<NodePath> nodePaths)
    {
        if (nodePaths == null) throw new ArgumentNullException(nameof(nodePaths));

        // Deferred: each enumeration of Paths re-reads nodePaths and converts again.
        Paths = nodePaths.Select(p => p.GetInfo());
    }

    public System.Collections.Generic.IEnumerable<VirtualPath> Paths
    {
        get => paths;
        private set => paths = value;
    }
}

class NamedValueArgs : FlaggedEventArgs
{
    private Tuple<string, VfsNode> originalValue;

    private string varName;
    private VfsNode2 value;

    internal NamedValueArgs(Tuple<string, VfsNode> originalValue)
    {
        this.originalValue = originalValue;
        // Item2 is converted before Name is set. There is no null check on the tuple.
        Value = VfsNodeExtensions.GetCachedFor<VfsNode2>(originalValue.Item2);
        Name = originalValue.Item1;
    }

    public string Name
    {
        get => varName;
        private set => varName = value;
    }

    public VfsNode2 Value
    {
        get => value;
        private set => this.value = value;
    }
}

class TaggedFileArgs : NodeArgs
{
    private FileContent file;

    internal TaggedFileArgs(Tuple<VfsNode, FileContent> value) : base(value.Item1)
    {
        File = value.Item2;
    }

    public FileContent File
    {
        get => file;
        private set => file = value;
    }
}

class TaggedEndpointArgs : NodeArgs
{
    private NodeAttributes endpoint;

    internal TaggedEndpointArgs(Tuple<VfsNode, NodeAttributes> value) : base(value.Item1)
    {
        Endpoint = value.Item2;
    }

    public NodeAttributes Endpoint
    {
        get => endpoint;
        private set => endpoint = value;
    }
}

class TaggedOptionArgs : NodeArgs
{
    private FileContent option;

    internal TaggedOptionArgs(Tuple<VfsNode, FileContent> value) : base(value.Item1)
    {
        this.Option = value.Item2;
    }

    public FileContent Option
    {
        get => option;
        private set => option = value;
    }
}

class TaggedJobArgs : NodeArgs
{
    private FileTimes job;

    internal TaggedJobArgs(Tuple<VfsNode, FileTimes> value) : base(value.Item1)
    {
        Job = value.Item2;
    }

    public FileTimes Job
    {
        get => job;
        private set => job = value;
    }
}

class NodeArgs : FlaggedEventArgs
{
    private VfsNode2 node;

    internal NodeArgs(VfsNode value)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));

        Node = VfsNodeExtensions.GetCachedFor<VfsNode2>(value);
    }

    public VfsNode2 Node
    {
        get => node;
        private set => node = value;
    }
}

class BaseKeyPairArgs : NodeValueArgs
{
    private readonly Tuple<VfsNode, VfsNode> originalValue;
    private VfsNode2 secondary;

    /// <summary>
    /// The base constructor receives original.Item1 before this body runs. The snapshot takes the
    /// node from Value, which handlers can replace, and keeps Item2 from the original.
    /// </summary>
    internal BaseKeyPairArgs(Tuple<VfsNode, VfsNode> original) : base(original.Item1)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        Secondary = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item2);
    }

    public VfsNode2 Secondary
    {
        get => secondary;
        private set => secondary = value;
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(ItemFactory.ToVfsNode(Value), originalValue.Item2));
    }
}

class NamedNodeArgs : TrackedEventArgs
{
    private readonly Tuple<string, VfsNode> originalValue;
    private VfsNode2 current;
    private VfsNode2 node;
    private string name;

    /// <summary>
    /// Current starts null, not as Node. A handler must set it for the snapshot to carry a node.
    /// </summary>
    internal NamedNodeArgs(Tuple<string, VfsNode> original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        this.Name = original.Item1;
        this.Node = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item2);
        this.current = null;
    }

    /// <summary>
    /// Uses the node's own name as the tuple's name part.
    /// </summary>
    internal NamedNodeArgs(VfsNode node) : this(Tuple.Create(node.Name, node))
    {
    }

    public VfsNode2 Node
    {
        get => node;
        private set => node = value;
    }

    public VfsNode2 Current
    {
        get => current;
        set
        {
            current = value;
            MarkDirty();
        }
    }

    public string Name
    {
        get => name;
        private set => name = value;
    }

    internal override SnapshotBase CreateSnapshot()
    {
        // Pairs the original name with Current, never with Node.
        return SnapshotBase.Create(Tuple.Create(this.Name, ItemFactory.ToVfsNode(this.Current)));
    }
}

class ResolvedPathArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, FileContent> originalValue;
    private VfsNode2 current;
    private VfsNode2 resolved;
    private FileContent path;

    /// <summary>
    /// Current starts null. The snapshot pairs it with the original content, and Resolved is only
    /// for reading.
    /// </summary>
    internal ResolvedPathArgs(Tuple<VfsNode, FileContent> original)
    {
        this.originalValue = original;
        Path = originalValue.Item2;
        Resolved = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.current = null;
    }

    public VfsNode2 Resolved
    {
        get => resolved;
        private set => resolved = value;
    }

    public FileContent Path
    {
        get => path;
        private set => path = value;
    }

    public VfsNode2 Current
    {
        get => current;
        set
        {
            current = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(ItemFactory.ToVfsNode(Current), originalValue.Item2));
    }
}

class ObjectNodeArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, NodeAttributes> originalValue;
    private VfsNode2 current;
    private object objectValue;
    private NodeAttributes payload;

    internal ObjectNodeArgs(Tuple<VfsNode, NodeAttributes> original)
    {
        this.originalValue = original;
        Payload = originalValue.Item2;
        // The cached VfsNode2 is exposed typed as object. Callers must cast to use it as a node.
        ObjectValue = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.current = null;
    }

    public object ObjectValue
    {
        get => objectValue;
        private set => objectValue = value;
    }

    public NodeAttributes Payload
    {
        get => payload;
        private set => payload = value;
    }

    public VfsNode2 Current
    {
        get => current;
        set
        {
            current = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(ItemFactory.ToVfsNode(Current), originalValue.Item2));
    }
}

class ResolvedFileArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, FileContent> originalValue;
    private VfsNode2 current;
    private VfsNode2 resolved;
    private FileContent file;

    internal ResolvedFileArgs(Tuple<VfsNode, FileContent> original)
    {
        this.originalValue = original;
        File = originalValue.Item2;
        Resolved = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.current = null;
    }

    public VfsNode2 Resolved
    {
        get => resolved;
        private set => resolved = value;
    }

    public FileContent File
    {
        get => file;
        private set => file = value;
    }

    public VfsNode2 Current
    {
        get => current;
        set
        {
            current = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(Tuple.Create(ItemFactory.ToVfsNode(Current), originalValue.Item2));
    }
}

class ResolvedJobArgs : TrackedEventArgs
{
    private readonly Tuple<VfsNode, FileTimes> originalValue;
    private VfsNode2 current;
    private VfsNode2 resolved;
    private FileTimes job;

    internal ResolvedJobArgs(Tuple<VfsNode, FileTimes> original)
    {
        this.originalValue = original;
        Job = originalValue.Item2;
        Resolved = VfsNodeExtensions.GetCachedFor<VfsNode2>(original.Item1);
        this.current = null;
    }

    public VfsNode2 Resolved
    {
        get => resolved;
        private set => resolved = value;
    }

    public FileTimes Job
    {
        get => job;
        private set => job = value;
    }

    public VfsNode2 Current
    {
        get => current;
        set
        {
            current = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        // Builds the holder directly. This is the same result SnapshotBase.Create would give for
        // this tuple type.
        return new SnapshotHolder<Tuple<VfsNode, FileTimes>>
        {
            Value = Tuple.Create(ItemFactory.ToVfsNode(Current), originalValue.Item2)
        };
    }
}

class NodeValueArgs : TrackedEventArgs
{
    private readonly VfsNode originalValue;
    private VfsNode2 value;

    /// <summary>
    /// Value starts as the cached wrapper of the original node. The snapshot converts whatever
    /// Value holds back to a VfsNode.
    /// </summary>
    internal NodeValueArgs(VfsNode original)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));

        this.originalValue = original;
        this.value = VfsNodeExtensions.GetCachedFor<VfsNode2>(original);
    }

    public VfsNode2 Value
    {
        get => value;
        set
        {
            this.value = value;
            MarkDirty();
        }
    }

    internal override SnapshotBase CreateSnapshot()
    {
        return SnapshotBase.Create(ItemFactory.ToVfsNode(Value));
    }
}

/// <summary>
/// Mutable holder for one node. It owns its content stream and disposes it with itself. Children
/// are not disposed here.
/// </summary>
class DisposableNode : IDisposable
{
    private bool isDisposing;
    private PropertyStore metadata;
    System.IO.Stream stream;
    readonly VfsNode source;
    private bool isActive;
    private NodeAttributes payload;
    private FileTimes options;
    private readonly string key;
    private System.Collections.Generic.List<DisposableNode> children;

    /// <summary>
    /// Times, Attributes and key path are copied once here. Later edits to Payload or Options do
    /// not reach source, and vice versa.
    /// </summary>
    public DisposableNode(VfsNode source, bool isActive = true)
    {
        this.source = source;
        this.isActive = isActive;
        options = source.Timestamps;
        payload = source.Attributes;
        // Key is the full path without a trailing slash. For example, "/a/b/" and "/a/b" give the
        // same key.
        key = GetKeyPath(this.source.Path);
        children = null;
    }

    public NodeAttributes Payload
    {
        get
        {
            ThrowIfDisposed();
            return payload;
        }
        set
        {
            ThrowIfDisposed();
            payload = value;
        }
    }

    public bool IsActive
    {
        get
        {
            ThrowIfDisposed();
            return isActive;
        }
        set
        {
            ThrowIfDisposed();
            isActive = value;
        }
    }

    public VfsNode Source
    {
        get
        {
            ThrowIfDisposed();
            return source;
        }
    }

    public string Key
    {
        get
        {
            ThrowIfDisposed();
            return key;
        }
    }

    /// <summary>
    /// Reading Content creates an empty BufferStream on first access. Use HasContent to test for
    /// content without creating one.
    /// </summary>
    public System.IO.Stream Content
    {
        get
        {
            ThrowIfDisposed();
            if (stream == null)
                stream = new BufferStream();
            return stream;
        }
        set
        {
            ThrowIfDisposed();
            // Assigning a different stream does not dispose the previous one. The caller keeps
            // ownership of a stream it replaces.
            if (value == stream) return;
            stream = value;
        }
    }

    /// <summary>
    /// Does not throw after disposal and never allocates, unlike Content.
    /// </summary>
    public bool HasContent => stream != null;

    /// <summary>
    /// Does not check disposal: it reads the source node directly.
    /// </summary>
    public bool IsMarked()
    {
        return Source.IsMarked;
    }

    /// <summary>
    /// Checks the field, not Children, so asking does not allocate an empty list.
    /// </summary>
    public bool HasChildren
    {
        get
        {
            ThrowIfDisposed();
            if (this.children == null)
                return false;
            return Children.Count > 0;
        }
    }

    public FileTimes Options
    {
        get
        {
            ThrowIfDisposed();
            return options;
        }
        set
        {
            ThrowIfDisposed();
            options = value;
        }
    }

    /// <summary>
    /// Created lazily on first read. A node never asked for metadata keeps it null.
    /// </summary>
    public PropertyStore Metadata
    {
        get
        {
            ThrowIfDisposed();
            if (this.metadata == null)
                return this.metadata = new PropertyStore();
            return metadata;
        }
    }

    public System.Collections.Generic.List<DisposableNode> Children
    {
        get
        {
            ThrowIfDisposed();
            if (this.children == null)
                return this.children = new System.Collections.Generic.List<DisposableNode>();
            return children;
        }
    }

    /// <summary>
    /// Moves the stream to the clone and clears it here, so only the clone disposes it. A later
    /// Content read on this node yields a fresh empty stream. Metadata is shared by reference, and
    /// children are not carried over.
    /// </summary>
    public DisposableNode CloneNode(VfsNode value, bool isActive = true)
    {
        var result = new DisposableNode(value, isActive);
        result.payload = payload;
        result.options = options;
        result.metadata = metadata;
        result.stream = stream;
        this.stream = null;
        return result;
    }

    /// <summary>
    /// Copies from the source stream's current position to its end. The rewind to 0 lets readers of
    /// Content start at the beginning.
    /// </summary>
    public void CopyContentFrom(System.IO.Stream value)
    {
        var mem = new BufferStream();
        value.CopyTo(mem);
        mem.CopyTo(mem);
        mem.Position = 0L;
        this.Content = mem;
    }

    /// <summary>
    /// Throws if path is null, because FullPath is read without a check.
    /// </summary>
    public static string GetKeyPath(NodePath path)
    {
        return PathHelpers.TrimTrailingSlash(path.FullPath);
    }

    private void ThrowIfDisposed()
    {
        if (isDisposing)
            throw new ObjectDisposedException(GetType().FullName);
    }

    #region IDisposable Support
    /// <summary>
    /// Repeated calls are no-ops. The flag is set only after Dispose(true) returns, so a throw
    /// there leaves the node usable and a retry possible.
    /// </summary>
    public void Dispose()
    {
        if (isDisposing)
            return;

        Dispose(true);
        isDisposing = true;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only managed cleanup. There is no finalizer, so the false branch has nothing to release.
        if (!disposing) return;

        if (this.stream != null)
            this.stream.Dispose();
    }
    #endregion
}
