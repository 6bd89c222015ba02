/*
 * Gives this source its node operations. Each helper first decides whether a node belongs to this
 * source, meaning its ProviderName matches Description, and handles it locally if so. Otherwise
 * the work goes to the node's own provider. AsyncOperation runs a change as a fixed series of
 * steps (preview, surrogate, complete), each with its event invoker, inside a scope of the owner's
 * actionQueue. The small state classes hold the owner and the arguments an operation needs, so its
 * steps can be built as short lambdas.
 */
using System;
using System.Security.Principal;
using Rebex.IO.FileSystem;
using Rebex.IO.FileSystem.Internal;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
	/// <summary>
	/// GetPropertyObject returns this object after it writes to a foreign provider, so callers can
	/// tell that case apart from a value found locally.
	/// </summary>
	public static readonly object DefaultSentinel = new object();
	public static readonly VfsNode[] EmptyNodes = new VfsNode[] { };

	~ObservableSource()
	{
		// Passing false marks the call as coming from the finalizer rather than from an explicit
		// Dispose().
		Dispose(false);
	}

	/// <summary>
	/// A node from this provider is returned unchanged. A foreign node is wrapped in a new
	/// directory node whose LinkTarget property points at it, named from its name with the
	/// drive separator trimmed.
	/// </summary>
	private VfsNode ResolveLinkTarget(VfsNode node, Attachment parent)
	{
		if (IsRootNode(node))
			return node;
		var properties = new PropertyStore();
		properties.Set(LinkTargetPropertyName, node);
		return CreateDirectoryNode(PathHelpers.TrimDriveSeparator(node.Name), parent, properties);
	}

	private bool IsDeletable(VfsNode node)
	{
		return IsRootNode(node) ? false : !node.Exists();
	}

	private VfsNode EnsureNodeExists(VfsNode node)
	{
		if (!node.Exists())
			Create(node.Parent, node);
		return node;
	}

	private void ValidateNode(VfsNode node)
	{
		if (!IsRootNode(node))
			throw new ArgumentException(UnsupportedNodeError, "node");
	}

	private bool IsRootNode(VfsNode node)
	{
		// The comparison is ordinal and ignores case, so a ProviderName of "mem" matches a
		// Description of "MEM".
		return node.ProviderName.Equals(Description, StringComparison.OrdinalIgnoreCase);
	}

	private void ValidateNewNode(VfsNode node)
	{
		// Foreign nodes pass unchecked; an own node is rejected when CanAdoptPath accepts its
		// path.
		if (!IsRootNode(node))
			return;
		if (CanAdoptPath(node.Path))
			throw new ArgumentException(NodeAlreadyExistsMessage, node.Path.FullPath);
	}

	private VfsNode RemoveRecursive(VfsNode node)
	{
		// A foreign node is detached entirely by its own provider; an own node has its children
		// detached first.
		if (!IsRootNode(node))
			return GetNodeProvider(node).DetachNode(node);
		foreach (var child in this.GetChildren<VfsNode>(node, NodeKind.All))
			this.DetachNode(child);
		var ret = node;
		// For a special node the parent is returned and, if the node is a link, that parent is
		// what gets removed from Backend.
		if (IsSpecialNode(ret))
			ret = GetParentNode(node);
		if (node.IsLink)
			Backend.RemoveNode(ret);
		return ret;
	}

	private VfsNode GetOrCreateNode(VfsNode node)
	{
		var ret = node;
		// The node is reused when CanAdoptNode accepts it; otherwise a new node is created under
		// node.Parent and returned instead.
		if (!CanAdoptNode(node))
			ret = Create(node.Parent, node);
		return ret;
	}

	private VfsNode ReplaceNode(VfsNode source, VfsNode target)
	{
		// The provider is read before Join, and the source is detached from it only after Join has
		// produced the result.
		var provider = source.Provider;
		var res = Join(source, target);
		provider.DetachNode(source);
		return res;
	}

	private TValue GetProperty<TValue>(VfsNode node, string key)
	{
		// Own nodes are read from the local store with a plain cast, which throws if the stored
		// value has another type; foreign nodes are read through their provider's IPropertyStore.
		return IsRootNode(node) ? (TValue)LookupValue(node, key) : ((IPropertyStore)GetNodeProvider(node)).ReadExtendedProperty<TValue>(node, key);
	}

	private void ValidateArguments(VfsNode node, string key)
	{
		if (node == null)
			throw new ArgumentNullException("obj");
		if (string.IsNullOrEmpty(key))
			throw new ArgumentNullException("key");
	}

	private object GetPropertyObject(VfsNode node, string key, object value)
	{
		// For own nodes the value serves as the fallback of the lookup; for foreign nodes it is
		// written through the provider instead.
		if (IsRootNode(node))
			return LookupValueOr(node, key, value);
		((IPropertyStore)GetNodeProvider(node)).WriteExtendedProperty<object>(node, key, value);
		return ObservableSource.DefaultSentinel;
	}

	private void SetPropertyValue(VfsNode node, string key, object value)
	{
		if (node == null)
			throw new ArgumentNullException("obj");
		if (string.IsNullOrEmpty(key))
			throw new ArgumentNullException("key");
	}

	/// <summary>
	/// The parameterless constructor sets Found to true and Node to null; the object initializers
	/// below overwrite both.
	/// </summary>
	private class NodeLookupResult
	{
		public NodeLookupResult(Attachment node, bool found)
		{
			this.Node = node;
			this.Found = found;
		}

		public NodeLookupResult()
		{
			this.Node = null;
			this.Found = true;
		}

		public Attachment Node { get; set; }

		public bool Found { get; set; }
	}

	private NodeLookupResult LookupLinkTarget(NodeLookupResult result, string name)
	{
		var found = result.Found;
		// When Found is set, a fresh folder entry is made. Otherwise GetOrCreateNode is tried, and
		// if that yields no Attachment the code falls back to a folder entry with Found set to
		// true.
		var last = found ? CreateFolderEntry(name, result.Node, new PropertyStore()) : GetOrCreateNode(name, result.Node) as Attachment;
		if (last != null)
			return new NodeLookupResult {Node = last, Found = found};
		last = CreateFolderEntry(name, result.Node, new PropertyStore());
		found = true;
		return new NodeLookupResult {Node = last, Found = found};
	}

	private bool RemoveFromBackend(VfsNode node)
	{
		if (node.IsLink)
			Backend.AddNode(node);
		return true;
	}

	private VfsNode CreateCopy(VfsNode source, VfsNode target)
	{
		// Both casts use as, so an argument that is not an Attachment reaches LinkNode as null.
		return LinkNode(source as Attachment, target as Attachment);
	}

	private VfsNode CreateDirectoryNode(VfsNode source, VfsNode target)
	{
		var ret = target as DirectoryNode;
		// Without AllowOverwrite the target itself is added to Backend (null if it is not a
		// DirectoryNode); with it, an extended node built from source takes its place.
		if (options.AllowOverwrite)
			ret = CreateExtendedNode(source as Attachment, target as DirectoryNode) as DirectoryNode;
		Backend.AddNode(ret);
		return ret;
	}

	private VfsNode CreateLinkFromTarget(VfsNode source, VfsNode target)
	{
		return CreateNode(source as Attachment, target as DirectoryHandle);
	}

	private static class NodeOperation
	{
		private const string UnknownErrorMessage = "Unknown error";

		/// <summary>
		/// Only forwards every argument to the AsyncOperation constructor, so callers get the type
		/// arguments inferred.
		/// </summary>
		public static AsyncOperation<TPreview, TSurrogate, TComplete, TResult>
			Create<TPreview, TSurrogate, TComplete, TResult>(
				TResult initialValue,
				Action initAction,
				ActivatableHolder<TPreview> previewArgs,
				Func<TPreview, ChangeArgs<TSurrogate>> surrogateProvider,
				Func<ChangeArgs<TSurrogate>, TResult> resultFromSurrogateProvider,
				Func<TResult, ChangeArgs<TComplete>> completeProvider,
				Func<ChangeArgs<TComplete>, TResult> resultFromCompleteProvider,
				Action<ActivatableHolder<TPreview>> previewEventInvoker,
				Action<ChangeArgs<TSurrogate>> surrogateEventInvoker,
				Action<ChangeArgs<TComplete>> completeEventInvoker,
				Func<TResult, TResult> resultProvider,
				Func<bool> needCriticalContext = null)
			=> new AsyncOperation<TPreview, TSurrogate, TComplete, TResult>(
				initialValue,
				initAction, 
				previewArgs,
				surrogateProvider,
				resultFromSurrogateProvider,
				completeProvider,
				resultFromCompleteProvider,
				previewEventInvoker,
				surrogateEventInvoker,
				completeEventInvoker,
				resultProvider,
				needCriticalContext);

		/// <summary>
		/// The exception is caught inside the delegate and rethrown here, wrapped in a
		/// FileSystemException with the original as inner exception. If InvokeGuarded never runs
		/// the delegate, default(TResult) is returned.
		/// </summary>
		public static TResult RunWithErrorCheck<TResult>(ObservableSource owner, Func<TResult> action)
		{
			var tmpException = default(Exception);
			var ret = default(TResult);
			var wrapperDelegate = new Action(() =>
			{
				try
				{
					ret = action();
				}
				catch (Exception e)
				{
					tmpException = e;
				}
			});
			// Disposal is checked before anything is queued.
			ThrowIfDisposed(owner);
			owner.actionQueue.InvokeGuarded(wrapperDelegate, false);
			if (tmpException != null)
				throw new FileSystemException(UnknownErrorMessage, tmpException);
			return ret;
		}

		public static TResult RunInContext<TResult>(ObservableSource owner, Func<TResult> action)
		{
			ThrowIfDisposed(owner);
			// The scope is disposed after the action returns or throws.
			using (owner.actionQueue.CreateScope())
				return action();
		}

		public static void ThrowIfDisposed(ObservableSource owner)
		{
			if (owner.disposing)
				throw new ObjectDisposedException(owner.GetType().FullName);
		}
	}

	public class AsyncOperation<TPreview, TSurrogate, TComplete, TResult>
	{
		public AsyncOperation(
			TResult initialValue,
			Action initAction,
			ActivatableHolder<TPreview> previewArgs,
			Func<TPreview, ChangeArgs<TSurrogate>> surrogateProvider,
			Func<ChangeArgs<TSurrogate>, TResult> resultFromSurrogateProvider,
			Func<TResult, ChangeArgs<TComplete>> completeProvider,
			Func<ChangeArgs<TComplete>, TResult> resultFromCompleteProvider,
			Action<ActivatableHolder<TPreview>> previewEventInvoker,
			Action<ChangeArgs<TSurrogate>> surrogateEventInvoker,
			Action<ChangeArgs<TComplete>> completeEventInvoker,
			Func<TResult, TResult> resultProvider,
			Func<bool> needCriticalContext = null)
		{
			this.InitialValue = initialValue;
			this.PreviewArgs = previewArgs;
			this.SurrogateProvider = surrogateProvider;
			this.ResultFromSurrogate = resultFromSurrogateProvider;
			this.CompleteProvider = completeProvider;
			this.ResultFromComplete = resultFromCompleteProvider;
			this.PreviewEventInvoker = previewEventInvoker;
			this.SurrogateEventInvoker = surrogateEventInvoker;
			this.CompleteEventInvoker = completeEventInvoker;
			this.ResultProvider = resultProvider;
			// A null needCriticalContext becomes a function returning false, so by default
			// Complete runs directly, without RunWithErrorCheck.
			this.NeedCriticalContext = needCriticalContext ?? (() => false);
			this.InitAction = initAction;
		}

		public Func<bool> NeedCriticalContext { get; private set; }
		public TResult InitialValue { get; private set; }
		public Action InitAction { get; set; }
		public ActivatableHolder<TPreview> PreviewArgs { get; private set; }
		public Func<TPreview, ChangeArgs<TSurrogate>> SurrogateProvider { get; private set; }
		public Func<ChangeArgs<TSurrogate>, TResult> ResultFromSurrogate { get; private set; }
		public Func<TResult, ChangeArgs<TComplete>> CompleteProvider { get; private set; }
		public Func<ChangeArgs<TComplete>, TResult> ResultFromComplete { get; private set; }
		public Action<ActivatableHolder<TPreview>> PreviewEventInvoker { get; private set; }
		public Action<ChangeArgs<TSurrogate>> SurrogateEventInvoker { get; private set; }
		public Action<ChangeArgs<TComplete>> CompleteEventInvoker { get; private set; }
		public Func<TResult, TResult> ResultProvider { get; private set; }

		public virtual TResult Execute(ObservableSource owner)
		{
			NodeOperation.ThrowIfDisposed(owner);
			var queue = owner.actionQueue;
			// Current.IsRootOperation tells whether this is the outermost operation. The outermost
			// one enters the queue scope, while a nested one creates its own. The scope is
			// disposed before the operation context.
			var mainCtx = FspOperationContext.Begin();
			try
			{
				var isRootOperation = FspOperationContext.Current.IsRootOperation;
				IDisposable tmp = (isRootOperation ? queue.EnterScope() : queue.CreateScope());
				try
				{
					return ExecuteCore(isRootOperation, owner);
				}
				finally
				{
					if (tmp != null)
						tmp.Dispose();
				}
			}
			finally
			{
				if (mainCtx != null)
					((IDisposable)mainCtx).Dispose();
			}
		}

		private TResult ExecuteCore(bool isRootOperation, ObservableSource owner)
		{
			// InitAction runs outside RunWithErrorCheck, so its exceptions propagate unwrapped.
			InitAction();
			if (!NeedCriticalContext())
				return Complete(isRootOperation);
			// On this path every exception from Complete, including the cancellation below,
			// reaches the caller wrapped in FileSystemException.
			return
				NodeOperation.RunWithErrorCheck(owner,
					() => Complete(isRootOperation));
		}

		private TResult Complete(bool isRootOperation)
		{
			var last = InitialValue;
			var curPre = PreviewArgs;
			// Only the outermost operation raises the preview event and can be canceled: if the
			// preview holder is still active after its handlers run, the operation stops here.
			if (isRootOperation)
			{
				PreviewEventInvoker(curPre);
				if (curPre.IsActive)
					throw new FileSystemOperationCanceledException(CanceledError);
			}
			var curSur = SurrogateProvider(curPre.Value);
			SurrogateEventInvoker(curSur);
			// A handled surrogate supplies the result; otherwise ResultProvider computes it from
			// InitialValue.
			var curCom = curSur.Handled ? ResultFromSurrogate(curSur) : ResultProvider(last);
			if (isRootOperation)
			{
				// Both branches build the complete args and read the result from them, but only
				// the outermost operation raises the complete event.
				var com = CompleteProvider(curCom);
				CompleteEventInvoker(com);
				return ResultFromComplete(com);
			}
			return ResultFromComplete(CompleteProvider(curCom));
		}
	}

	private sealed class CreateNodeState
	{
		public VfsNode currentNode;
		public ObservableSource owner;
		public VfsNode parent;
		public VfsNode target;
		public VfsNode source;

		internal void Resolve()
		{
			// Resolve must run before GetTargetNode, which reads the currentNode stored here. For
			// an own node, target is replaced by source resolved under currentNode and then
			// validated.
			currentNode = owner.AddChildNode(parent, target);
			if (!owner.IsRootNode(currentNode))
				return;
			target = owner.ResolveLinkTarget(source, currentNode as Attachment);
			owner.ValidateNewNode(target);
		}

		/// <summary>
		/// The node parameter is ignored; the fields set by Resolve are used.
		/// </summary>
		internal VfsNode GetTargetNode(VfsNode node) => owner.ApplyOperator(currentNode, target);

		/// <summary>
		/// True only for a link owned by this source.
		/// </summary>
		internal bool IsLinkNode() => owner.IsRootNode(target) ? target.IsLink : false;
	}

	private sealed class CreatePathState
	{
		public VfsNode resolvedNode;
		public ObservableSource owner;
		public NodePath request;

		internal VfsNode ResolveOrCreate()
		{
			// An existing node is preferred; if there is none, the path segments are aggregated.
			// Either result is kept in resolvedNode.
			var ret = owner.ExtractNode(request);
			if (ret == null)
				ret = owner.AggregatePathSegments(request);
			return resolvedNode = ret;
		}
	}

	private sealed class DetachNodeState
	{
		public ObservableSource owner;
		public VfsNode node;

		internal void Remove() => owner.DeleteNode(node);

		/// <summary>
		/// Removable only when the node belongs to this source and is a link.
		/// </summary>
		internal bool IsRemovable() => owner.IsRootNode(node) ? node.IsLink : false;
	}

	private sealed class CanAdoptState
	{
		public ObservableSource owner;
		public VfsNode node;

		internal void Detach() => owner.RequireNodeForRead(node);

		/// <summary>
		/// The argument is ignored and the flag is always false.
		/// </summary>
		internal ChangeArgs<Tuple<VfsNode, bool>> WrapWithoutFlag(VfsNode unused) => new ChangeArgs<Tuple<VfsNode, bool>>(Tuple.Create(node, false));

		internal ChangeArgs<Tuple<VfsNode, bool>> WrapWithFlag(bool flag) => new ChangeArgs<Tuple<VfsNode, bool>>(Tuple.Create(node, flag));

		/// <summary>
		/// The flag is ignored; the result is true when the registry already holds the node's path
		/// or the access check passes.
		/// </summary>
		internal bool CanDetach(bool flag) => owner.nodeRegistry.ContainsPath(node.Path) || owner.CheckNodeAccess(node);
	}

	private sealed partial class GetChildrenState<TNode> where TNode : class, VfsNode
	{
		public ObservableSource owner;
		public VfsNode node;
		public NodeKind mode;

		internal void Apply() => owner.RequireParentNode(node);
	}
}
