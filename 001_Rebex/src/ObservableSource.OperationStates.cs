/*
 * Each nested class holds the arguments of one operation on the enclosing ObservableSource in
 * public fields, and its small methods read those fields. In most classes, one method runs the
 * tree's check or mutation, paired methods pack the fields into a ChangeArgs tuple, and another
 * method computes the operation's value through the tree. The packing methods mostly ignore their
 * parameter and use the stored fields, while the "With..." variants put their argument into one
 * slot of the tuple. The fields must be filled before any method is called. The remaining classes
 * create nodes and assign them to Tree.Host, replace Tree.Host or Tree.activeOwner, prepare a
 * directory, or try child creation by kind.
 */
using System;
using System.Collections.Generic;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
	#region nested types

	private sealed partial class GetChildrenState<TNode>
		where TNode : class, VfsNode
	{
		/// <summary>
		/// The argument n is not used; the tuple carries the node and mode fields with a null
		/// children sequence in the third slot.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> CreateWithNoChildren(VfsNode n) { return new ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>(Tuple.Create(node, mode, default(IEnumerable<VfsNode>))); }
		/// <summary>
		/// Same tuple as CreateWithNoChildren, except the given sequence o fills the third slot.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> CreateWithChildren(IEnumerable<VfsNode> o) { return new ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>(Tuple.Create(node, mode, o)); }
		/// <summary>
		/// loadedNodes is ignored; the children are fetched again from owner for the stored node
		/// and mode.
		/// </summary>
		internal IEnumerable<VfsNode> GetChildren(IEnumerable<VfsNode> loadedNodes) { return owner.GetChildNodes(node, mode); }
	}

	[Serializable]
	private sealed class NodeEnumDelegates<TNode>
		where TNode : class, VfsNode
	{
		/// <summary>
		/// The selector fields are static, so each TNode instantiation has its own pair; they are
		/// not assigned here and stay null until set.
		/// </summary>
		public static Func<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>, IEnumerable<VfsNode>> FirstSelector;
		public static Func<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>, IEnumerable<VfsNode>> SecondSelector;
		public static readonly NodeEnumDelegates<TNode> Instance = new NodeEnumDelegates<TNode>();

		/// <summary>
		/// This method and SelectSecondChildren both return Item3 of the tuple, so they give the
		/// same sequence for the same argument.
		/// </summary>
		internal IEnumerable<VfsNode> SelectFirstChildren(ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> t) { return t.Value.Item3; }
		internal IEnumerable<VfsNode> SelectSecondChildren(ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> t) { return t.Value.Item3; }
	}

	private sealed class ExtractNodeState
	{
		public NodePath Key;
		public VfsNode Node;
		public ObservableSource Tree;

		/// <summary>
		/// The parameter l is ignored; the pair is built from the stored Key and Node.
		/// </summary>
		internal ChangeArgs<Tuple<NodePath, VfsNode>> CreatePairWithStoredNode(NodePath l) { return new ChangeArgs<Tuple<NodePath, VfsNode>>(Tuple.Create(Key, Node)); }
		/// <summary>
		/// The argument n replaces the stored Node in the pair, while Key stays the stored one.
		/// </summary>
		internal ChangeArgs<Tuple<NodePath, VfsNode>> CreatePairWithNode(VfsNode n) { return new ChangeArgs<Tuple<NodePath, VfsNode>>(Tuple.Create(Key, n)); }
		/// <summary>
		/// n is ignored. The node is looked up again by Key, and a missing result goes to
		/// ThrowIfNodeMissing with Key.FullPath before anything is returned.
		/// </summary>
		internal VfsNode ResolveNode(VfsNode n)
		{
			var found = Tree.FindNode(Key);
			ThrowIfNodeMissing(Key.FullPath, found);
			return found;
		}
	}

	private sealed class GetLengthState
	{
		public ObservableSource Tree;

		public VfsNode Node;

		/// <summary>
		/// Only runs the tree's write precondition for Node; no field of this class changes.
		/// </summary>
		internal void ClearEntry() { Tree.RequireNodeForWrite(Node); }
		/// <summary>
		/// The length slot is set to long.MinValue rather than a measured size, and n is unused.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, long>> CreateMinimalPair(VfsNode n) { return new ChangeArgs<Tuple<VfsNode, long>>(Tuple.Create(Node, long.MinValue)); }
		/// <summary>
		/// The given length l goes into the pair beside the stored Node.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, long>> CreateOffsetPair(long l) { return new ChangeArgs<Tuple<VfsNode, long>>(Tuple.Create(Node, l)); }
		/// <summary>
		/// l is ignored; the size comes from Tree.GetNodeSize for the stored Node.
		/// </summary>
		internal long MeasureEntry(long l) { return Tree.GetNodeSize(Node); }
	}

	private sealed class GetAttributesState
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public NodeAttributes Extent;

		/// <summary>
		/// Only calls Tree.RequireNode on the stored Node; nothing is removed here.
		/// </summary>
		internal void RemoveEntry() { Tree.RequireNode(Node); }
		/// <summary>
		/// Packs the stored Extent field, not a fresh read; n is unused.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, NodeAttributes>> CreatePairWithExtent(VfsNode n) { return new ChangeArgs<Tuple<VfsNode, NodeAttributes>>(Tuple.Create(Node, Extent)); }
		internal ChangeArgs<Tuple<VfsNode, NodeAttributes>> CreatePairWithExtentValue(NodeAttributes o) { return new ChangeArgs<Tuple<VfsNode, NodeAttributes>>(Tuple.Create(Node, o)); }
		/// <summary>
		/// o is ignored; the attributes are read from the tree for Node.
		/// </summary>
		internal NodeAttributes GetExtent(NodeAttributes o) { return Tree.GetNodeAttributes(Node); }
	}

	private sealed class IndexCapture
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public FileTimes Index;

		/// <summary>
		/// Only calls the tree's event precondition for Node; Index is not written.
		/// </summary>
		internal void SetIndex() { Tree.RequireNodeForEvent(Node); }
		/// <summary>
		/// Pairs Node with the stored Index field; n is unused.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, FileTimes>> CreateIndexPair(VfsNode n) { return new ChangeArgs<Tuple<VfsNode, FileTimes>>(Tuple.Create(Node, Index)); }
		internal ChangeArgs<Tuple<VfsNode, FileTimes>> CreatePairWithIndexValue(FileTimes l) { return new ChangeArgs<Tuple<VfsNode, FileTimes>>(Tuple.Create(Node, l)); }
		/// <summary>
		/// l is ignored; the times come from Tree.GetNodeTimeInfo for Node.
		/// </summary>
		internal FileTimes ReadIndex(FileTimes l) { return Tree.GetNodeTimeInfo(Node); }
	}

	private sealed class EnumerableCapture
	{
		public ObservableSource Tree;

		public IEnumerable<NodePath> Files;

		public IEnumerable<VfsNode> Nodes;

		/// <summary>
		/// Checks the whole Files sequence through Tree.RequireNodePaths; Nodes is not touched.
		/// </summary>
		internal void ApplyEnumerables() { Tree.RequireNodePaths(Files); }
		/// <summary>
		/// The stored Files and Nodes fill both slots; p is unused.
		/// </summary>
		internal ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> CreateEnumerablePair(IEnumerable<NodePath> p) { return new ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>(Tuple.Create(Files, Nodes)); }
		internal ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> CreateEnumerablePairWithNodes(IEnumerable<VfsNode> e) { return new ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>(Tuple.Create(Files, e)); }
		/// <summary>
		/// n is ignored; the nodes are selected from the tree by the stored Files.
		/// </summary>
		internal IEnumerable<VfsNode> EnumerateChildren(IEnumerable<VfsNode> n) { return Tree.SelectNodes(Files); }
	}

	private sealed class HandleCapture
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public AccessOptions Handle;

		public FileContent Info;

		/// <summary>
		/// The content check uses both Node and Handle, so both must be set first.
		/// </summary>
		internal void ApplyHandle() { Tree.RequireContentParameters(Node, Handle); }
		/// <summary>
		/// The argument n is ignored; all three slots come from the stored Node, Handle and Info.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> CreateHandleTriple(Tuple<VfsNode, AccessOptions> n) { return new ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>(Tuple.Create(Node, Handle, Info)); }
		internal ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> CreateHandleTripleWithInfo(FileContent o) { return new ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>(Tuple.Create(Node, Handle, o)); }
		/// <summary>
		/// o is ignored; the stream is opened from the tree with the stored Node and Handle.
		/// </summary>
		internal FileContent ResolveHandle(FileContent o) { return Tree.OpenNodeStream(Node, Handle); }
	}

	private sealed class ResultCapture
	{
		public Attachment Result;
		public ObservableSource Tree;

		/// <summary>
		/// s is unused; the wrapper carries whatever Result holds at call time.
		/// </summary>
		internal ChangeArgs<Attachment> CreateResultWrapper(object s) { return new ChangeArgs<Attachment>(Result); }
		/// <summary>
		/// es is ignored; the value is Tree.GetRoot().
		/// </summary>
		internal Attachment ComputeResult(Attachment es) { return Tree.GetRoot(); }
	}

	private sealed class TargetResolver
	{
		public VfsNode Source;

		public VfsNode Target;

		public ObservableSource Tree;

		public VfsNode Link;

		public VfsNode Parent;

		public VfsNode Found;

		/// <summary>
		/// Source is taken out of the tree before the target is checked, so a throw from the checks
		/// below leaves it already removed. When Target.IsLink holds, the check and later dispatch use
		/// the node from GetResolvedTarget() instead of Target itself.
		/// </summary>
		internal void ValidateTarget()
		{
			// The static argument check runs before Source is removed, so a failure here leaves
			// the tree unchanged.
			RequireMoveArguments(Source, Target);
			Tree.RemoveNodeFromTree(Source);
			Link = Target;
			if (Target.IsLink)
			{
				Link = (Target as DirectoryNode).GetResolvedTarget();
			}
			// Whichever node Link ends up as must have IsDirectory set, or an ArgumentException names
			// "targetNode" as the bad argument.
			if (!Link.IsDirectory)
			{
				throw new ArgumentException(ChildrenNotDirectoryMessage, "targetNode");
			}
		}
		/// <summary>
		/// o is ignored; the pair is Source with Parent, not with Target or Link.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, VfsNode>> CreateLinkPair(Tuple<VfsNode, VfsNode> o) { return new ChangeArgs<Tuple<VfsNode, VfsNode>>(Tuple.Create(Source, Parent)); }
		/// <summary>
		/// The argument np comes first and Source second, the reverse of CreateLinkPair's order.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, VfsNode>> CreateReversedLinkPair(VfsNode np) { return new ChangeArgs<Tuple<VfsNode, VfsNode>>(Tuple.Create(np, Source)); }
		/// <summary>
		/// Found is passed by reference, so the value returned is whatever DispatchCall left in the
		/// field; ex is unused.
		/// </summary>
		internal VfsNode FindLinkTarget(VfsNode ex) { Tree.DispatchCall(Source, Link, ref Found); return Found; }
	}

	private sealed class LinkResolver
	{
		public ObservableSource Tree;

		public VfsNode Source;

		public VfsNode Target;

		public NodePath Link;

		/// <summary>
		/// The path is built after MoveNode, combining the target's Path with the source's Name, so
		/// it reflects the node's place once moved.
		/// </summary>
		internal void LinkNodes() { Tree.MoveNode(Source, Target); Link = Target.Path.Combine(Source.Name); }
		/// <summary>
		/// Link is null until LinkNodes has run, so that call must come first for the triple to
		/// hold a path.
		/// </summary>
		internal ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>> CreateLinkTriple(Tuple<VfsNode, VfsNode> o) { return new ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>(Tuple.Create(Link, Source, Target)); }
		/// <summary>
		/// np comes first and the stored Source second; the Target field is not included.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, VfsNode>> CreateNodePair(VfsNode np) { return new ChangeArgs<Tuple<VfsNode, VfsNode>>(Tuple.Create(np, Source)); }
		/// <summary>
		/// ex is ignored; the result is Tree.InvokeWith on the stored Source and Target.
		/// </summary>
		internal VfsNode ComputeLink(VfsNode ex) { return Tree.InvokeWith(Source, Target); }
	}

	private sealed class FlagCapture
	{
		public ObservableSource Tree;

		public VfsNode Node;

		internal void ApplyFlag() { Tree.RequireNodeReference(Node); }
		/// <summary>
		/// The path slot is NodePath.Root, not a computed path; o is unused.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, NodePath>> CreateFlagPair(VfsNode o) { return new ChangeArgs<Tuple<VfsNode, NodePath>>(Tuple.Create(Node, NodePath.Root)); }
		internal ChangeArgs<Tuple<VfsNode, NodePath>> CreateFlagPairWithName(NodePath o) { return new ChangeArgs<Tuple<VfsNode, NodePath>>(Tuple.Create(Node, o)); }
		/// <summary>
		/// o is ignored; the path comes from Tree.GetPathOf for Node.
		/// </summary>
		internal NodePath ComputeFlag(NodePath o) { return Tree.GetPathOf(Node); }
	}

	private sealed class NameCapture
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public string Name;

		/// <summary>
		/// Performs the rename on the tree with the stored Name.
		/// </summary>
		internal void ApplyName() { Tree.RenameNode(Node, Name); }
		/// <summary>
		/// The argument o comes first and the stored Node second.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, VfsNode>> CreateNamePair(VfsNode o) { return new ChangeArgs<Tuple<VfsNode, VfsNode>>(Tuple.Create(o, Node)); }
		/// <summary>
		/// The child is taken from Tree.GetOrCreateChild under o with the stored Name.
		/// </summary>
		internal VfsNode ComputeName(VfsNode o) { return Tree.GetOrCreateChild(o, Name); }
		/// <summary>
		/// A node that is not the root always yields false; for the root the answer is its IsLink
		/// flag.
		/// </summary>
		internal bool HasName() { if (!Tree.IsRootNode(Node)) { return false; } return Node.IsLink; }
	}

	private sealed class MarkCapture
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public VfsNode Parent;

		public NodeAttributes Extent;

		/// <summary>
		/// Only runs the tree's precondition for setting on Node; Extent is applied in ComputeMark.
		/// </summary>
		internal void ApplyMark() { Tree.RequireNodeForSet(Node); }
		/// <summary>
		/// o is ignored; the pair uses Parent, not Node, beside Extent.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, NodeAttributes>> CreateMarkPair(Tuple<VfsNode, NodeAttributes> o) { return new ChangeArgs<Tuple<VfsNode, NodeAttributes>>(Tuple.Create(Parent, Extent)); }
		/// <summary>
		/// o is ignored; the node returned is the result of Tree.SetNodeAttributes on Node with
		/// Extent.
		/// </summary>
		internal VfsNode ComputeMark(VfsNode o) { return Tree.SetNodeAttributes(Node, Extent); }
	}

	private sealed class PathCapture
	{
		public ObservableSource Tree;

		public VfsNode Source;

		public FileTimes Path;

		public VfsNode Node;

		/// <summary>
		/// Checks the times against Source; the Node field plays no part in the check.
		/// </summary>
		internal void ApplyPath() { Tree.RequireTimeInfo(Source, Path); }
		/// <summary>
		/// The pair uses Node, while ApplyPath and ComputePath use Source.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, FileTimes>> CreatePathPair(Tuple<VfsNode, FileTimes> o) { return new ChangeArgs<Tuple<VfsNode, FileTimes>>(Tuple.Create(Node, Path)); }
		internal VfsNode ComputePath(VfsNode o) { return Tree.SetNodeTimes(Source, Path); }
	}

	private sealed class OperationState
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public FileContent Stream;

		public VfsNode Parent;

		internal void ApplyStream() { Tree.RequireContent(Node, Stream); }
		/// <summary>
		/// Parent, not Node, is paired with Stream; o is unused.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, FileContent>> CreateStreamPair(Tuple<VfsNode, FileContent> o) { return new ChangeArgs<Tuple<VfsNode, FileContent>>(Tuple.Create(Parent, Stream)); }
		/// <summary>
		/// o is ignored; the content is set on Node, and the tree's return value is passed on.
		/// </summary>
		internal VfsNode ComputeStream(VfsNode o) { return Tree.SetNodeContent(Node, Stream); }
	}

	private sealed class DirectoryState
	{
		public ObservableSource Tree;

		public string Name;

		public Attachment Options;

		public PropertyStore Mode;

		/// <summary>
		/// The node is created first and then given Tree.Host as owner, so the owner is whatever
		/// Host holds at call time. FileState and LinkState follow the same two steps with other
		/// factory calls.
		/// </summary>
		internal DirectoryNode LookupEntry()
		{
			var created = Tree.CreateLinkNode(Name, Options, Mode);
			Tree.SetNodeOwner(created, Tree.Host);
			return created;
		}
	}

	private sealed class FileState
	{
		public ObservableSource Tree;

		public string Name;

		public Attachment Options;

		public PropertyStore Mode;

		internal DirectoryHandle LookupItem()
		{
			var created = Tree.CreateAttachment(Name, Options, Mode);
			Tree.SetNodeOwner(created, Tree.Host);
			return created;
		}
	}

	private sealed class LinkState
	{
		public ObservableSource Tree;

		public string Name;

		public Attachment Options;

		public PropertyStore Mode;

		internal Attachment LookupNode()
		{
			var created = Tree.CreateAttribute(Name, Options, Mode);
			Tree.SetNodeOwner(created, Tree.Host);
			return created;
		}
	}

	/// <summary>
	/// T only selects the typed read in ReadAttribute; the packed tuples carry the value as object.
	/// </summary>
	private sealed class ExtendedPropertyState<T>
	{
		public ObservableSource Tree;

		public VfsNode Node;

		public string AttributeName;

		internal void WriteAttribute() { Tree.ValidateArguments(Node, AttributeName); }
		/// <summary>
		/// The value slot is null; the stored Node and AttributeName fill the other two.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, string, object>> CreateAttributeTriple(Tuple<VfsNode, string> o) { return new ChangeArgs<Tuple<VfsNode, string, object>>(Tuple.Create(Node, AttributeName, default(object))); }
		internal ChangeArgs<Tuple<VfsNode, string, object>> CreateAttributeTripleWithValue(object o) { return new ChangeArgs<Tuple<VfsNode, string, object>>(Tuple.Create(Node, AttributeName, o)); }
		/// <summary>
		/// o is ignored; the value is read as T through Tree.GetProperty and returned boxed as
		/// object.
		/// </summary>
		internal object ReadAttribute(object o) { return Tree.GetProperty<T>(Node, AttributeName); }
	}

	[Serializable]
	private sealed class ExtendedPropertyCallbacks<T>
	{
		public static Func<ChangeArgs<Tuple<VfsNode, string, object>>, object> FirstAttributeSelector;
		public static Func<ChangeArgs<Tuple<VfsNode, string, object>>, object> SecondAttributeSelector;
		public static readonly ExtendedPropertyCallbacks<T> Instance = new ExtendedPropertyCallbacks<T>();

		internal object SelectFirstAttribute(ChangeArgs<Tuple<VfsNode, string, object>> t) { return t.Value.Item3; }
		internal object SelectSecondAttribute(ChangeArgs<Tuple<VfsNode, string, object>> t) { return t.Value.Item3; }
	}

	private sealed class ExtendedPropertyWriteState<T>
	{
		public ObservableSource Owner;

		public VfsNode Node;

		public string AttributeName;

		public T Value;

		public object StoredValue;

		/// <summary>
		/// Value is boxed to object before it is written under AttributeName.
		/// </summary>
		internal void WriteStoredAttribute() { Owner.SetPropertyValue(Node, AttributeName, (object)Value); }
		internal ChangeArgs<Tuple<VfsNode, string, object>> CreateStoredAttributeTriple(Tuple<VfsNode, string, object> o) { return new ChangeArgs<Tuple<VfsNode, string, object>>(Tuple.Create(Node, AttributeName, this.StoredValue)); }
		/// <summary>
		/// Caches Item3 in StoredValue. CreateStoredAttributeTriple, GetStoredValue and
		/// LoadAttribute read that field, and before this runs it is null.
		/// </summary>
		internal object ReadStoredAttribute(ChangeArgs<Tuple<VfsNode, string, object>> t)
		{
			this.StoredValue = t.Value.Item3;
			return this.StoredValue;
		}
		internal ChangeArgs<Tuple<VfsNode, string>> CreateAttributePair(object o) { return new ChangeArgs<Tuple<VfsNode, string>>(Tuple.Create(Node, AttributeName)); }
		internal object GetStoredValue(ChangeArgs<Tuple<VfsNode, string>> t) { return this.StoredValue; }
		/// <summary>
		/// o is ignored; the stored value is passed to the tree together with Node and
		/// AttributeName.
		/// </summary>
		internal object LoadAttribute(object o) { return Owner.GetPropertyObject(Node, AttributeName, this.StoredValue); }
	}

	private sealed class ChildrenState<TNode>
		where TNode : class, VfsNode
	{
		public NodePath[] Nodes;

		/// <summary>
		/// p indexes Nodes, so it must be within the array's bounds. If t is not a TNode, the cast
		/// gives null and ThrowIfNodeMissing is handed that path's string form.
		/// </summary>
		internal TNode ResolveNamedNode(VfsNode t, int p)
		{
			NodePath path = this.Nodes[p];
			TNode w = t as TNode;
			ThrowIfNodeMissing(path.ToString(), w);
			return w;
		}
	}

	private sealed class AttachState
	{
		public ObservableSource Tree;

		public INodeContainer Root;

		/// <summary>
		/// Host is always replaced. The root is attached to it only while rootInitialized is set.
		/// </summary>
		internal void LinkParent()
		{
			Tree.Host = Root;
			if (Tree.rootInitialized)
			{
				Tree.AttachNode(Tree.Root(), Root);
			}
		}
	}

	private sealed class OwnerState
	{
		public ObservableSource Tree;

		public IFilterStage Replacement;

		internal void InitializeNode()
		{
			// The root-change notification runs before activeOwner is replaced, and the save with
			// false runs only after the replacement.
			Tree.NotifyRootChanged();
			Tree.activeOwner = Replacement;
			Tree.SaveNode(Tree, false);
		}
	}

	private sealed class OwnerLinkState
	{
		public ObservableSource Tree;

		public IFilterStage Child;

		/// <summary>
		/// activeOwner is replaced by whatever Combine returns, so the field holds a new value
		/// afterwards.
		/// </summary>
		internal void AppendChild() { Tree.activeOwner = Tree.activeOwner.Combine(this.Child); }
	}

	private sealed class OwnerTransformState
	{
		public ObservableSource Tree;

		public Func<IFilterStage, IFilterStage> Transform;

		internal void TransformChild()
		{
			// The current owner is read once and replaced by the result of Transform with the given
			// transform.
			var current = Tree.activeOwner;
			Tree.activeOwner = current.Transform(this.Transform);
		}
	}

	private sealed class ChildNodeState
	{
		public ObservableSource Tree;

		public NodeKind Key;

		public string Name;

		public Attachment Options;

		public PropertyStore Mode;

		/// <summary>
		/// The factory picked by Key is invoked with Name, Options and Mode, and its node is
		/// returned unchanged.
		/// </summary>
		internal VfsNode InvokeLookup() { return Tree.nodeFactories[this.Key](this.Name, this.Options, this.Mode); }
	}

	private sealed class CallState
	{
		public ObservableSource Tree;

		public Attachment Options;

		/// <summary>
		/// A detached node is given the options through Navigate. An attached node is rejected if
		/// deletable, and otherwise replaced by its resolved link target. Either way, Create() runs
		/// only when Exists() reports false.
		/// </summary>
		internal void EnsureDirectory(VfsNode n)
		{
			var dir = n;
			if (Tree.IsDetached(n))
			{
				dir.Navigate(this.Options);
			}
			else
			{
				if (Tree.IsDeletable(n))
				{
					throw new Rebex.IO.FileSystem.FileSystemException(AdoptDetachedError);
				}
				// For an attached node that passed the IsDeletable check, dir becomes the resolved
				// target, so Exists and Create below act on that node.
				dir = Tree.ResolveLinkTarget(dir, this.Options);
			}
			if (!dir.Exists())
			{
				dir.Create();
			}
		}
	}

	private sealed class FindState
	{
		public ObservableSource Tree;

		public string Name;

		/// <summary>
		/// Only record.Node is used. Creation is tried as File, then Directory, then Link, stopping
		/// at the first success, so false means all three attempts failed.
		/// </summary>
		internal bool CheckAccess(ObservableSource.NodeLookupResult record)
		{
			if (Tree.CreateChildNode(this.Name, record.Node, NodeKind.File))
			{
				return true;
			}
			if (Tree.CreateChildNode(this.Name, record.Node, NodeKind.Directory))
			{
				return true;
			}
			return Tree.CreateChildNode(this.Name, record.Node, NodeKind.Link);
		}
	}

	#endregion
}
