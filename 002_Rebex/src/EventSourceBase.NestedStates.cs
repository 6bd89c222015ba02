/*
 * Nested helper classes of EventSourceBase, each holding a few arguments in public fields and
 * exposing one method that carries out a deferred step. The steps read a property value, check
 * that a node has the requested type, set the root, replace or combine the owner's
 * defaultNodeFactory query, create a node through a factory chosen by SearchScope, mount or create
 * a child node, and test access across three scopes. The fields must be set before the method is
 * called.
 */
using System;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase> {

    private sealed partial class PropertyValueState<T> {

        /// <summary>
        /// The state argument is ignored; Key and Key2 are packed into a tuple, and that tuple is
        /// wrapped in event args.
        /// </summary>
        internal ValueChangedEventArgs<Tuple<INode, string>> CreateKey(object state) => new ValueChangedEventArgs<Tuple<INode, string>>(Tuple.Create<INode, string>(Key, Key2));

        /// <summary>
        /// Returns the stored Value whatever args holds.
        /// </summary>
        internal object GetValue(ValueChangedEventArgs<Tuple<INode, string>> args) => Value;

        /// <summary>
        /// The state argument is ignored; the owner receives Key, Key2 and Value in that order.
        /// </summary>
        internal object Invoke2(object state) => Owner.GetPropertyValue(Key, Key2, Value);
    }

    private sealed class ConvertHolder<TNode> where TNode : class, INode {
        /// <summary>
        /// Indexed by the index passed to LookupNode, so it needs at least index + 1 entries.
        /// </summary>
        public INodePath[] Nodes;

        /// <summary>
        /// A key that is not a TNode, or is null, casts to null, so ThrowIfMissingNode receives
        /// null together with the path text for that index. path.ToString() runs even when the cast
        /// succeeds.
        /// </summary>
        internal TNode LookupNode(INode key, int index) {
            INodePath path = Nodes[index];
            TNode node = key as TNode;
            EventSourceBase.ThrowIfMissingNode(path.ToString(), node);
            return node;
        }
    }

    private sealed class AttachState2 {
        public EventSourceBase Owner;
        public IDocumentEvents Source;

        /// <summary>
        /// RootNode is set before the check, so it changes even when the root is not yet
        /// initialized and no attach or notify happens.
        /// </summary>
        internal void AssignParent() {
            Owner.RootNode = Source;
            if (Owner.rootInitialized) {
                Owner.AttachAndNotify(Owner.GetRoot(), Source);
            }
        }
    }

    private sealed class StateInitializer {
        public EventSourceBase Owner;
        public INodeQuery Node;

        /// <summary>
        /// Pending changes are flushed before the query is replaced, so they are applied under the
        /// old one. Only then is the update applied with false.
        /// </summary>
        internal void Initialize() {
            Owner.FlushPendingChanges();
            Owner.defaultNodeFactory = Node;
            Owner.ApplyNodeUpdate(Owner, false);
        }
    }

    private sealed class StateApplier {
        public EventSourceBase Owner;
        public INodeQuery Transform;

        /// <summary>
        /// Combines the current query with Transform, so the current query must be non-null.
        /// </summary>
        internal void ApplyTransform() => Owner.defaultNodeFactory = Owner.defaultNodeFactory.Combine(Transform);
    }

    private sealed class StateTransformer {
        public EventSourceBase Owner;
        public Func<INodeQuery, INodeQuery> Transform;

        /// <summary>
        /// Replaces the current query with the result of applying Transform to it.
        /// </summary>
        internal void ApplyFunction() {
            INodeQuery current = this.Owner.defaultNodeFactory;
            this.Owner.defaultNodeFactory = current.Transform(this.Transform);
        }
    }

    private sealed class CreateState {
        public EventSourceBase Owner;
        public SearchScope Kind;
        public string Name;
        public IGroupNode Path;
        public NodeAttributeStore Options;

        /// <summary>
        /// The factory is looked up by Kind, and Name, Path and Options go to it unchanged.
        /// </summary>
        internal INode Invoke3() => Owner.nodeFactories[Kind].Invoke(Name, Path, Options);
    }

    private sealed class DeferredActionState {
        public EventSourceBase Owner;
        public IGroupNode Options;

        /// <summary>
        /// A detached node is mounted in place. A node that is neither detached nor an orphan gets
        /// a new child under it. An orphan throws before anything is created.
        /// </summary>
        internal void CreateIfMissing(INode node) {
            INode target = node;
            if (Owner.IsDetached(node)) {
                target.Mount(Options);
            } else {
                if (Owner.IsOrphan(node)) {
                    throw new Rebex.IO.FileSystem.FileSystemException(EventSourceBase.AdoptDetachedNodeMessage);
                }
                target = Owner.CreateChildNode(target, Options);
            }

            // Create runs only for a target that does not exist, whether it was mounted or newly made.
            if (!target.Exists()) {
                target.Create();
            }
        }
    }

    private sealed class AccessChecker {
        public EventSourceBase Owner;
        public string Path;

        /// <summary>
        /// The calls short-circuit in the order Exact, Children, Descendants, so later scopes are
        /// tried only when earlier ones return false.
        /// </summary>
        internal bool CanAccess(EventSourceBase.AccessRequest request) {
            return Owner.AddNodeFromName(Path, request.Node, SearchScope.Exact)
                || Owner.AddNodeFromName(Path, request.Node, SearchScope.Children)
                || Owner.AddNodeFromName(Path, request.Node, SearchScope.Descendants);
        }
    }
}
