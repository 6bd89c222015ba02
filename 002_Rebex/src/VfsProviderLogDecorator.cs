/*
 * Wraps an inner document provider so that each call made through one of these overrides is
 * written to a Rebex log writer and then forwarded. Each override builds a description from its
 * own reflected MethodInfo and a matching list of argument values. It logs a BEGIN line, runs the
 * inner call, and then logs either an END line with the return value or an error line before
 * rethrowing. Nodes are described by their absolute path, and sequence results are swapped for a
 * traced sequence whose items are logged as the caller enumerates them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

internal class VfsProviderLogDecorator : FileSystemProxy
{
    private const string NullText = "<NULL>";
    private const string Separator = " - ";
    /// <summary>
    /// The placeholder receives RootName, so a root named "Docs" gives "---Vfs;Docs;---".
    /// </summary>
    private const string AreaFormat = "---Vfs;{0};---";
    private readonly Rebex.ILogWriter logWriter;
    private readonly string logArea;

    /// <summary>
    /// Read once in the constructor to build logArea; assigning it later does not change the area
    /// tag already stored.
    /// </summary>
    public string RootName;

    public VfsProviderLogDecorator(IDocumentEvents vfsProvider, Rebex.ILogWriter logWriter) : base(vfsProvider)
    {
        // Only the log writer is checked here; every logging path dereferences it, so a null
        // writer is rejected at construction rather than failing inside a later logged call.
        if (logWriter == null)
        {
            throw new ArgumentNullException(nameof(logWriter));
        }

        this.RootName = vfsProvider.DetachedName2;
        this.logWriter = logWriter;
        // Formatted once, so every message from this instance carries the same area string.
        this.logArea = StringFormatter.Format(VfsProviderLogDecorator.AreaFormat, new object[] { this.RootName });
    }

    /// <summary>
    /// Every override follows this shape. GetCurrentMethod runs in the override's own body, not in
    /// the lambda, so the logged name and parameter names are this method's. The trailing arguments
    /// must follow its parameter order, because DescribeCall pairs them by index.
    /// </summary>
    public override INode Create(INode parentNode, INode childNode) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).Create(parentNode, childNode), this.ToPath(parentNode), VfsNodeExtensions.GetNodePath(childNode));

    public override INode Create(INodePath parentPath, INode childNode) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).Create(parentPath, childNode), parentPath, VfsNodeExtensions.GetNodePath(childNode));

    public override INode AddChild(INode parentNode, INode childNode) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).AddChild(parentNode, childNode), VfsNodeExtensions.GetNodePath(parentNode), VfsNodeExtensions.GetNodePath(childNode));

    public override INode AddChildPath(INode node, INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).AddChildPath(node, path), VfsNodeExtensions.GetNodePath(node), path);

    public override INode AddChildByPath(INodePath path, INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).AddChildByPath(path, node), path, VfsNodeExtensions.GetNodePath(node));

    public override INode SelectNode(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((INodeResolver)this.Inner).SelectNode(path), path);

    public override TNode SelectNode<TNode>(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((INodeResolver)this.Inner).SelectNode<TNode>(path), path);

    public override INode RemoveNode(INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).RemoveNode(node), VfsNodeExtensions.GetNodePath(node));

    public override INode RemoveNodePath(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).RemoveNodePath(path), path);

    public override bool HasNode(INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((INodeResolver)this.Inner).HasNode(node), VfsNodeExtensions.GetNodePath(node));

    public override bool HasPath(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((INodeResolver)this.Inner).HasPath(path), path);

    /// <summary>
    /// The typed sequence is cast to IEnumerable&lt;object&gt; so one LogCall instantiation serves
    /// any TNode. LogResult then substitutes a traced sequence, and the final Cast restores the
    /// element type for the caller.
    /// </summary>
    public override IEnumerable<TNode> GetChildren<TNode>(INode node, SearchScope scope = SearchScope.Default2) => this.LogCall<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetChildren<TNode>(node, scope).Cast<object>(), VfsNodeExtensions.GetNodePath(node), scope).Cast<TNode>();

    public override IEnumerable<TNode> GetChildrenByPath<TNode>(INodePath path, SearchScope scope = SearchScope.Default2) => this.LogCall<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetChildrenByPath<TNode>(path, scope).Cast<object>(), path, scope).Cast<TNode>();

    public override NodeAttributes GetProperty(INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetProperty(node), VfsNodeExtensions.GetNodePath(node));

    public override NodeAttributes GetPropertyByPath(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetPropertyByPath(path), path);

    public override FileTimes GetAttribute(INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetAttribute(node), VfsNodeExtensions.GetNodePath(node));

    public override FileTimes GetAttributeByPath(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetAttributeByPath(path), path);

    public override long GetSize(INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetSize(node), VfsNodeExtensions.GetNodePath(node));

    public override long GetSizeByPath(INodePath path) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetSizeByPath(path), path);

    /// <summary>
    /// The null-conditional casts let a null result from the inner provider pass through: it is
    /// logged as &lt;NULL&gt; and returned as null rather than wrapped.
    /// </summary>
    public override IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths) => this.LogCall<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo, () => ((INodeResolver)this.Inner).SelectNodes(paths)?.Cast<object>(), paths)?.Cast<INode>();

    public override IEnumerable<TNode> SelectNodes<TNode>(IEnumerable<INodePath> paths) => this.LogCall<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo, () => ((INodeResolver)this.Inner).SelectNodes<TNode>(paths)?.Cast<object>(), paths)?.Cast<TNode>();

    public override T GetValue<T>(object target, string name) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IGenericAccessor)this.Inner).GetValue<T>(target, name), VfsNodeExtensions.GetNodePath(target as INode), name);

    public override NodeInfo GetNodeEntry(INode node, AccessOptions options) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetNodeEntry(node, options), VfsNodeExtensions.GetNodePath(node), options);

    public override NodeInfo GetEntry(INodePath path, AccessOptions options) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).GetEntry(path, options), path, options);

    /// <summary>
    /// GetRoot has no parameters, so no arguments are passed and the description holds only the
    /// method name.
    /// </summary>
    public override IGroupNode GetRoot() => this.LogCall<IGroupNode>(MethodBase.GetCurrentMethod() as MethodInfo, this.GetInnerRoot);

    public override IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => this.Inner.CreateElementNode(name, parent, attributes), name, VfsNodeExtensions.GetNodePath(parent), attributes);

    public override FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => this.Inner.CreateAttributeNode(name, parent, attributes), name, VfsNodeExtensions.GetNodePath(parent), attributes);

    public override IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => this.Inner.CreateTextNode(name, parent, attributes), name, VfsNodeExtensions.GetNodePath(parent), attributes);

    public override INode MoveNode(INode source, INode target) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).MoveNode(source, target), VfsNodeExtensions.GetNodePath(source), VfsNodeExtensions.GetNodePath(target));

    public override INode MoveNodeToPath(INode source, INodePath target) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).MoveNodeToPath(source, target), VfsNodeExtensions.GetNodePath(source), target);

    public override INode MoveNodeFromPath(INodePath source, INode target) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).MoveNodeFromPath(source, target), source, VfsNodeExtensions.GetNodePath(target));

    public override INode MoveNodePath(INodePath source, INodePath target) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).MoveNodePath(source, target), source, target);

    public override INodePath GetPath(INode node) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => this.Inner.GetPath(node), VfsNodeExtensions.GetNodePath(node));

    public override INode FindChild(INode parent, string name) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).FindChild(parent, name), VfsNodeExtensions.GetNodePath(parent), name);

    public override INode FindChildByPath(INodePath parent, string name) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).FindChildByPath(parent, name), parent, name);

    public override INode SetProperty(INode node, NodeAttributes attributes) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).SetProperty(node, attributes), VfsNodeExtensions.GetNodePath(node), attributes.Value);

    public override INode SetPropertyByPath(INodePath path, NodeAttributes attributes) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).SetPropertyByPath(path, attributes), path, attributes);

    public override INode SetAttribute(INode node, FileTimes times) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).SetAttribute(node, times), VfsNodeExtensions.GetNodePath(node), times);

    public override INode SetAttributeByPath(INodePath path, FileTimes times) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).SetAttributeByPath(path, times), path, times);

    /// <summary>
    /// SetValue returns nothing, so the lambda returns null to fit LogCall&lt;object&gt;; the END
    /// line then reports &lt;NULL&gt;.
    /// </summary>
    public override void SetValue<T>(object target, string name, T value) => this.LogCall<object>(MethodBase.GetCurrentMethod() as MethodInfo, () =>
    {
        ((IGenericAccessor)this.Inner).SetValue<T>(target, name, value);
        return null;
    }, VfsNodeExtensions.GetNodePath(target as INode), name, value);

    public override INode SetNodeEntry(INode node, NodeInfo info) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).SetNodeEntry(node, info), VfsNodeExtensions.GetNodePath(node), info);

    public override INode SetEntry(INodePath path, NodeInfo info) => this.LogCall(MethodBase.GetCurrentMethod() as MethodInfo, () => ((IDocument)this.Inner).SetEntry(path, info), path, info);

    public override IDocumentEvents Reparent(IDocumentEvents inner)
    {
        // Checked first so a disposed decorator does not produce a new one.
        this.EnsureNotDisposed();
        // The new decorator shares this instance's log writer, but takes its root name and area
        // tag from the new inner provider.
        return new VfsProviderLogDecorator(inner, this.logWriter);
    }

    protected override void Dispose(bool disposing)
    {
        // When called with false, the method returns without logging or calling the base Dispose.
        if (!disposing)
        {
            return;
        }

        this.LogCall<object>(MethodBase.GetCurrentMethod() as MethodInfo, () =>
        {
            this.DisposeCore(disposing);
            // Returning the marker instead of null makes the END line read <<disposed> rather than
            // <NULL>.
            return DisposedMarker.Instance;
        }, disposing);
    }

    private INodePath ToPath(INode node) => VfsNodeExtensions.GetNodePath(node);

    /// <summary>
    /// The params array lets overrides list arguments inline; LogCallCore receives that array as
    /// is.
    /// </summary>
    private T LogCall<T>(MethodInfo method, Func<T> call, params object[] args) => this.LogCallCore(method, call, args);

    private T LogCallCore<T>(MethodInfo method, Func<T> call, object[] args)
    {
        // Built before the call so the same text heads the BEGIN line and then the END line or the
        // exception line.
        var description = this.DescribeCall(method, args);
        this.LogBegin(description);
        T result;
        try
        {
            result = call();
        }
        catch (Exception ex)
        {
            // Logged at Error level with the exception's full text. The bare throw then rethrows
            // the same exception object with its original stack trace, so callers see exactly what
            // the inner provider threw.
            this.LogException(description, ex);
            throw;
        }

        // LogResult may return a different object than it received (a traced sequence). The cast
        // back to T holds only when T accepts that replacement, which is why sequence-returning
        // overrides use IEnumerable<object>.
        return (T)this.LogResult(description, result);
    }

    private object LogResult(string description, object returnValue)
    {
        var result = returnValue;
        // Strings implement IEnumerable, and nodes or paths may as well, so these are excluded
        // from wrapping and are described directly instead of item by item.
        var isPlain = result is INode || result is string || result is INodePath;
        var enumerable = isPlain ? null : result as IEnumerable;
        if (enumerable != null)
        {
            // The traced sequence replaces the result, so its items are written under this prefix
            // only as the caller enumerates it, not here.
            result = EnumerableExtensions.TraceWithPrefix(enumerable.Cast<object>(), this.logWriter, "VfsProviderLogDecorator  - enumerating object: ");
        }

        // A sequence is not enumerated to describe it; only a fixed note is logged, which leaves a
        // lazy or one-shot sequence intact for the caller.
        string text = enumerable != null ? "IEnumerable - attached WithLog() extension method" : this.Describe(result);
        var message = "Return Value - " + text;
        // DescribeCall ends the description with a line break, so the return value starts on its
        // own line. For GetSize returning 42, the output is "END - GetSize", then the parameter
        // line, then "Return Value - 42".
        this.Write("END - " + description + message + Environment.NewLine);
        return result;
    }

    private string Describe(object value)
    {
        if (value is INode node)
        {
            // Nodes are logged as their absolute path, so the log identifies them by location
            // rather than by their own text.
            return VfsNodeExtensions.GetNodePath(node).AbsolutePath;
        }

        // Null becomes the <NULL> placeholder; any other value uses its own ToString.
        return value?.ToString() ?? VfsProviderLogDecorator.NullText;
    }

    private void LogException(string description, Exception exception)
    {
        var message = "!!!EXCEPTION!!! - " + description + Environment.NewLine + exception + Environment.NewLine;
        this.Write(message, Rebex.LogLevel.Error);
    }

    /// <summary>
    /// No line break is appended here, because the description already ends with one.
    /// </summary>
    private void LogBegin(string description) => this.Write("BEGIN - " + description);

    /// <summary>
    /// Each line is keyed by the inner provider's type and hash code, so decorators over the same
    /// inner object share an identity, while a decorator made by Reparent logs under its new inner
    /// object.
    /// </summary>
    private void Write(string message, Rebex.LogLevel level = Rebex.LogLevel.Info) => this.logWriter.Write(level, this.Inner.GetType(), this.Inner.GetHashCode(), this.logArea, message);

    private string DescribeCall(MethodInfo method, object[] args)
    {
        var builder = new StringBuilder();
        // The first line is the method name; each parameter then gets its own "name - value" line.
        builder.Append(method.Name);
        builder.AppendLine();
        var parameters = method.GetParameters();

        // The loop runs over the method's parameters, not the arguments. An argument array shorter
        // than the parameter list throws IndexOutOfRangeException on args[i], and any extra
        // arguments are ignored.
        for (var i = 0; i < parameters.Length; i++)
        {
            builder.Append(parameters[i].Name);
            builder.Append(VfsProviderLogDecorator.Separator);
            StringBuilderExtensions.AppendInvariant(builder, args[i]);
            builder.AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    /// A named method so GetRoot can pass it to LogCall as a method group.
    /// </summary>
    private IGroupNode GetInnerRoot() => this.Inner.GetRoot();

    /// <summary>
    /// Routes the logged dispose in Dispose to the base class implementation.
    /// </summary>
    private void DisposeCore(bool disposing) => base.Dispose(disposing);

    /// <summary>
    /// A private singleton whose only role is to give the END line of Dispose readable text in
    /// place of a null result.
    /// </summary>
    private class DisposedMarker
    {
        private const string DisposedText = "<<disposed>";

        public static readonly DisposedMarker Instance = new DisposedMarker();

        public override string ToString() => DisposedText;
    }
}
