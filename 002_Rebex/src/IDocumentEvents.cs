/*
 * Combines the document contract (IDocument and its base interfaces) with change notifications for
 * values, nodes, paths, mappings, links, names, sizes, times, attributes, children and owners.
 * Payloads come in two shapes, CompletableItem<T> and ValueChangedEventArgs<T>, and most carry a
 * Tuple that pairs a node with the detail that changed. Many notifications come in Changed and
 * Updated pairs with the same payload type. IDocumentVisitor.Attach receives this interface to
 * subscribe. Each handler keeps its subscriber reachable from the document until it is removed,
 * and the interface is IDisposable as well.
 */
using System;
using System.Collections.Generic;

internal interface IDocumentEvents : IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver
{
    event EventHandler<CompletableItem<object>> ValueChanged;
    event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeAdded;
    event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeRemoved;
    event EventHandler<CompletableItem<IEnumerable<INodePath>>> PathsChanged;
    /// <summary>
    /// Item1 is the path sequence and Item2 the node sequence; MappingsUpdated carries the same
    /// shape.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsUpdated;
    event EventHandler<CompletableItem<INodePath>> PathChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeAdded;
    event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeRemoved;
    event EventHandler<CompletableItem<INode>> NodeChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagUpdated;
    event EventHandler<CompletableItem<INode>> NodeCreated;
    event EventHandler<ValueChangedEventArgs<INode>> NodeDeleted;
    event EventHandler<ValueChangedEventArgs<INode>> NodeRenamed;
    event EventHandler<CompletableItem<Tuple<string, INode>>> NamedNodeAdded;
    event EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> NamedNodeRemoved;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> NodeLinked;
    event EventHandler<CompletableItem<INode>> NodeMoved;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathLinked;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathUnlinked;
    event EventHandler<CompletableItem<Tuple<INode, INode>>> NodeTargetsChanged;
    /// <summary>
    /// Three-item payload of a path and two nodes, unlike LinkAdded and LinkRemoved, which carry
    /// only the two nodes.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> LinkChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkAdded;
    event EventHandler<CompletableItem<Tuple<INode, INode>>> LinkUpdated;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkRemoved;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkSet;
    event EventHandler<CompletableItem<INode>> NodeStateChanged;
    event EventHandler<ValueChangedEventArgs<INode>> NodeUpdated;
    event EventHandler<ValueChangedEventArgs<INode>> NodeRefreshed;
    event EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> EntryChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> EntryUpdated;
    event EventHandler<ValueChangedEventArgs<INode>> NodeStored;
    event EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>> PropertyStored;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> PropertyUpdated;
    event EventHandler<ValueChangedEventArgs<INode>> NodeLoaded;
    event EventHandler<CompletableItem<Tuple<INode, string>>> NameChanged;
    /// <summary>
    /// Item2 is the value name and Item3 the value typed as object, so handlers cast it to the type
    /// they expect.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueUpdated;
    event EventHandler<CompletableItem<Tuple<INode, string, object>>> NamedValueSet;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueStored;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, string>>> NameUpdated;
    event EventHandler<CompletableItem<Tuple<INode, FileTimes>>> ExtentChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> ExtentUpdated;
    event EventHandler<ValueChangedEventArgs<INode>> NodeSynced;
    event EventHandler<CompletableItem<INode>> NodeImported;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeUpdated;
    event EventHandler<CompletableItem<INode>> NodeExported;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeUpdated;
    event EventHandler<CompletableItem<INode>> NodeReset;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeUpdated;
    event EventHandler<CompletableItem<INode>> NodeRenewed;
    /// <summary>
    /// Item2 is a SearchScope mask; when it is Default2 (-1), every bit is set and any scope test
    /// passes.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenUpdated;
    event EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> OwnerChanged;
    /// <summary>
    /// OwnerChanged carries only the node and AccessOptions, while these two events add a NodeInfo
    /// as Item3.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsChanged;
    event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsUpdated;
}
