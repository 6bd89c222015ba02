/*
 * Wraps another VFS provider and writes a log entry around each forwarded call, apart from
 * WrapProvider. Each logging override gets its own MethodInfo through reflection. It builds a
 * delegate that forwards to the wrapped provider, cast to IVfsProvider, INodeQuery or
 * IPropertyStore where needed, and passes loggable arguments to DoInvoke, with nodes turned into
 * full paths. InvokeWithLog writes a BEGIN line with the method name and argument values, runs the
 * delegate, then writes either an exception entry and rethrows, or an END line describing the
 * result. Every entry goes to one ILogWriter, tagged with a header built from the provider
 * description and with the wrapped provider's type and hash code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Rebex;

/// <summary>
/// Class Logging decorator for a VFS provider.
/// Implements the <see cref="ProviderWrapper" />
/// </summary>
/// <seealso cref="ProviderWrapper" />
internal class VfsLogDecorator : ProviderWrapper
{
    #region Fields and Constants

    /// <summary>
    /// LogReturnType writes this text in the END line when a call returns null.
    /// </summary>
    private const string NullText = "<NULL>";

    /// <summary>
    /// Joins each parameter name to its value in FullMethodMessage, giving lines such as "path -
    /// &lt;value&gt;".
    /// </summary>
    private const string ParameterSeparator = " - ";

    /// <summary>
    /// Template for logHeader, whose single argument is the wrapped provider's description.
    /// </summary>
    private const string HeaderFormat = "---Vfs;{0};---";

    /// <summary>
    /// The log writer
    /// </summary>
    private readonly ILogWriter txtLogFile;

    /// <summary>
    /// The logging header for this instance.
    /// </summary>
    private readonly string logHeader;

    /// <summary>
    /// The name of the decorated provider.
    /// </summary>
    public string ProviderName2;

    #endregion

    #region Constructors and Destructor

    /// <summary>
    /// Initializes a new instance of the <see cref="VfsLogDecorator"/> class.
    /// </summary>
    /// <param name="provider">The VFS Provider.</param>
    /// <param name="logWriter">The logWriter.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="logWriter"/> cannot be null.</exception>
    public VfsLogDecorator(INodeContainer provider, ILogWriter logWriter)
        : base(provider)
    {
        // This check runs after the base constructor has already received the provider. Every
        // logged call writes through this writer.
        if (logWriter == null) throw new ArgumentNullException(nameof(logWriter));

        // The description is read once here, so the header keeps the value the provider had at
        // construction.
        ProviderName2 = provider.Description;
        logHeader = StringFormatter.Format(HeaderFormat, new object[] { ProviderName2 });
        txtLogFile = logWriter;
    }

    #endregion

    #region Public Methods
    /// <inheritdoc />
    public override VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        // GetCurrentMethod returns this override, so the logged parameter names come from its
        // signature. FullMethodMessage pairs those names with the values passed after the lambda
        // by index, so the values must keep the declared parameter order. Nodes are logged as
        // their full paths instead of the node objects.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Create(parentNode, childNode),
            GetNodePath(parentNode), VfsNodeExtensions.GetFullPath(childNode));
    }

    /// <inheritdoc />
    public override VfsNode Create(NodePath parentPath, VfsNode childNode)
    {
        // The path argument is logged as it is, while the child node is turned into its full path.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Create(parentPath, childNode),
            parentPath, VfsNodeExtensions.GetFullPath(childNode));
    }

    /// <inheritdoc />
    public override VfsNode Join(VfsNode sourceNode, VfsNode destinationNode)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Join(sourceNode, destinationNode),
            VfsNodeExtensions.GetFullPath(sourceNode), VfsNodeExtensions.GetFullPath(destinationNode));
    }

    /// <inheritdoc />
    public override VfsNode Join(VfsNode sourceNode, NodePath destinationPath)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Join(sourceNode, destinationPath),
            VfsNodeExtensions.GetFullPath(sourceNode), destinationPath);
    }

    /// <inheritdoc />
    public override VfsNode Join(NodePath sourcePath, VfsNode destinationNode)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Join(sourcePath, destinationNode),
            sourcePath, VfsNodeExtensions.GetFullPath(destinationNode));
    }

    /// <inheritdoc />
    public override VfsNode ExtractNode(NodePath path)
    {
        // ExtractNode belongs to INodeQuery, so the wrapped provider is cast to that interface
        // rather than to IVfsProvider.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((INodeQuery)WrappedProvider).ExtractNode(path),
            path);
    }

    /// <inheritdoc />
    public override T ExtractNode<T>(NodePath path)
    {
        // T for DoInvoke is inferred from the lambda, so the generic result passes through the
        // logger unchanged.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((INodeQuery)WrappedProvider).ExtractNode<T>(path),
            path);
    }

    /// <inheritdoc />
    public override VfsNode DetachNode(VfsNode node)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).DetachNode(node),
            VfsNodeExtensions.GetFullPath(node));
    }

    /// <inheritdoc />
    public override VfsNode DetachByPath(NodePath path)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).DetachByPath(path),
            path);
    }

    /// <inheritdoc />
    public override bool CanAdoptNode(VfsNode node)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((INodeQuery)WrappedProvider).CanAdoptNode(node),
            VfsNodeExtensions.GetFullPath(node));
    }

    /// <inheritdoc />
    public override bool CanAdoptPath(NodePath path)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((INodeQuery)WrappedProvider).CanAdoptPath(path),
            path);
    }

    /// <inheritdoc />
    public override IEnumerable<T>
        GetChildren<T>(VfsNode parentNode, NodeKind option = NodeKind.All)
    {
        // The sequence is cast to IEnumerable<object> so one DoInvoke instantiation covers every
        // element type. LogFUnctionReturnMessage swaps it for the object returned by
        // TraceWithPrefix, and the trailing Cast<T>() turns that back into the requested element
        // type.
        return DoInvoke<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).GetChildren<T>(parentNode, option).Cast<object>(),
            VfsNodeExtensions.GetFullPath(parentNode), option).Cast<T>();
    }

    /// <inheritdoc />
    public override IEnumerable<T>
        GetChildrenByPath<T>(NodePath parentPath, NodeKind option = NodeKind.All)
    {
        return DoInvoke<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).GetChildrenByPath<T>(parentPath, option).Cast<object>(),
            parentPath, option).Cast<T>();
    }

    /// <inheritdoc />
    public override NodeAttributes GetAttributes(VfsNode node)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).GetAttributes(node),
            VfsNodeExtensions.GetFullPath(node));
    }

    /// <inheritdoc />
    public override NodeAttributes GetAttributesByPath(NodePath path)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).GetAttributesByPath(path),
            path);
    }

    /// <inheritdoc />
    public override FileTimes Resolve(VfsNode node)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Resolve(node),
            VfsNodeExtensions.GetFullPath(node));
    }

    /// <inheritdoc />
    public override FileTimes Resolve(NodePath path)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Resolve(path),
            path);
    }

    /// <inheritdoc />
    public override long GetLength(VfsNode node)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).GetLength(node),
            VfsNodeExtensions.GetFullPath(node));
    }

    /// <inheritdoc />
    public override long GetLengthByPath(NodePath path)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).GetLengthByPath(path),
            path);
    }

    /// <inheritdoc />
    public override IEnumerable<VfsNode>
        GetChildren(IEnumerable<NodePath> paths)
    {
        // If the provider returns null, null reaches the logger. Null is not an IEnumerable, so
        // the END line shows "<NULL>" and null comes back. The outer ?. then returns null instead
        // of calling Cast on it.
        return DoInvoke<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((INodeQuery)WrappedProvider).GetChildren(paths)?.Cast<object>(),
            paths)?.Cast<VfsNode>();
    }

    /// <inheritdoc />
    public override IEnumerable<T>
        GetChildren<T>(IEnumerable<NodePath> paths)
    {
        return DoInvoke<IEnumerable<object>>(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((INodeQuery)WrappedProvider).GetChildren<T>(paths)?.Cast<object>(),
            paths)?.Cast<T>();
    }

    /// <inheritdoc />
    public override T ReadExtendedProperty<T>(object obj, string methodName)
    {
        // Only a VfsNode argument keeps its identity for the log; any other object becomes null
        // before GetFullPath is called.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IPropertyStore)WrappedProvider).ReadExtendedProperty<T>(obj, methodName),
            VfsNodeExtensions.GetFullPath(obj as VfsNode), methodName);
    }

    /// <inheritdoc />
    public override FileContent Lookup(VfsNode node, AccessOptions options)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Lookup(node, options),
            VfsNodeExtensions.GetFullPath(node), options);
    }

    /// <inheritdoc />
    public override FileContent Lookup(NodePath path, AccessOptions options)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Lookup(path, options),
            path, options);
    }

    /// <inheritdoc />
    public override Attachment Root()
    {
        // Root has no parameters and none are passed, so FullMethodMessage writes only the method
        // name.
        MethodInfo mi = MethodBase.GetCurrentMethod() as MethodInfo;
        return DoInvoke(mi, () => WrappedProvider.Root());
    }

    /// <inheritdoc />
    public override Attachment CreateFolderEntry(string name, Attachment parent, PropertyStore options)
    {
        // The creation methods are called on WrappedProvider directly, with no interface cast. The
        // parent attachment is logged by its full path.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => WrappedProvider.CreateFolderEntry(name, parent, options),
            name, VfsNodeExtensions.GetFullPath(parent), options);
    }

    /// <inheritdoc />
    public override DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore options)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => WrappedProvider.CreateFileNode(name, parent, options),
            name, VfsNodeExtensions.GetFullPath(parent), options);
    }

    /// <inheritdoc />
    public override DirectoryNode CreateDirectoryNode(string name, Attachment parent, PropertyStore options)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => WrappedProvider.CreateDirectoryNode(name, parent, options),
            name, VfsNodeExtensions.GetFullPath(parent), options);
    }

    /// <inheritdoc />
    public override VfsNode Move(VfsNode node, VfsNode destination)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Move(node, destination),
            VfsNodeExtensions.GetFullPath(node), VfsNodeExtensions.GetFullPath(destination));
    }

    /// <inheritdoc />
    public override VfsNode Move(VfsNode node, NodePath newPath)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Move(node, newPath),
            VfsNodeExtensions.GetFullPath(node), newPath);
    }

    /// <inheritdoc />
    public override VfsNode Move(NodePath path, VfsNode destination)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Move(path, destination),
            path, VfsNodeExtensions.GetFullPath(destination));
    }

    /// <inheritdoc />
    public override VfsNode Move(NodePath path, NodePath newPath)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Move(path, newPath),
            path, newPath);
    }

    /// <inheritdoc />
    public override NodePath ToNode(VfsNode node)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => WrappedProvider.ToNode(node),
            VfsNodeExtensions.GetFullPath(node));
    }

    /// <inheritdoc />
    public override VfsNode Child(VfsNode node, string name)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Child(node, name),
            VfsNodeExtensions.GetFullPath(node), name);
    }

    /// <inheritdoc />
    public override VfsNode Child(NodePath path, string name)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Child(path, name),
            path, name);
    }

    /// <inheritdoc />
    public override VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        // This overload reads attributes.FileAttributes while building the log arguments, which
        // happens before the BEGIN line is written. The path overload logs the whole attributes
        // object.
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Insert(node, attributes),
            VfsNodeExtensions.GetFullPath(node), attributes.FileAttributes);
    }

    /// <inheritdoc />
    public override VfsNode Insert(NodePath path, NodeAttributes attributes)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Insert(path, attributes),
            path, attributes);
    }

    /// <inheritdoc />
    public override VfsNode Attach(VfsNode node, FileTimes times)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Attach(node, times),
            VfsNodeExtensions.GetFullPath(node), times);
    }

    /// <inheritdoc />
    public override VfsNode Attach(NodePath path, FileTimes times)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).Attach(path, times),
            path, times);
    }

    /// <inheritdoc />
    public override void WriteExtendedProperty<T>(object obj, string methodName, T value)
    {
        // The void call is wrapped in a lambda that returns null so it fits DoInvoke<object>. Its
        // END line therefore always reports "<NULL>".
        DoInvoke<object>(MethodBase.GetCurrentMethod() as MethodInfo,
            () => {
                ((IPropertyStore)WrappedProvider).WriteExtendedProperty<T>(obj, methodName, value); return null;
            },
            VfsNodeExtensions.GetFullPath(obj as VfsNode), methodName, value);
    }

    /// <inheritdoc />
    public override VfsNode SetContent(VfsNode node, FileContent content)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).SetContent(node, content),
            VfsNodeExtensions.GetFullPath(node), content);
    }

    /// <inheritdoc />
    public override VfsNode SetContent(NodePath path, FileContent content)
    {
        return DoInvoke(MethodBase.GetCurrentMethod() as MethodInfo,
            () => ((IVfsProvider)WrappedProvider).SetContent(path, content),
            path, content);
    }

    /// <summary>
    /// Not logged itself. The new decorator shares this instance's log writer, so every provider
    /// wrapped this way writes to the same log, each under its own header.
    /// </summary>
    public override INodeContainer WrapProvider(INodeContainer provider)
    {
        // Refuses to wrap a new provider once this decorator has been disposed.
        EnsureNotDisposed();
        return new VfsLogDecorator(provider, txtLogFile);
    }
    #endregion

    #region for Overrides
    /// <summary>
    /// Only an explicit Dispose is logged and passed on to base.Dispose. When disposing is false
    /// the method returns at once and skips base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposing) return;
        DoInvoke<object>(MethodBase.GetCurrentMethod() as MethodInfo,
            () => {
                // Returns the marker so the END line shows the disposed text rather than "<NULL>"
                // for this void operation.
                base.Dispose(disposing); return DisposedMarker.Instance;
            },
            disposing);
    }
    #endregion
    #region Private Methods
    /// <summary>
    /// Returns the path for the <see cref="VfsNode"/>
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>NodePath.</returns>
    private NodePath GetNodePath(VfsNode node) => VfsNodeExtensions.GetFullPath(node);

    /// <summary>
    /// Carries out standard logging for a public method.
    /// Logs the signature with the parameter values before the call, and the result or the exception after it.
    /// </summary>
    /// <typeparam name="T">Method result type.</typeparam>
    /// <param name="mi">Method info.</param>
    /// <param name="mc">Method call.</param>
    /// <param name="parameters">Method parameters.</param>
    private T DoInvoke<T>(MethodInfo mi, Func<T> mc, params object[] parameters) => InvokeWithLog(mi, mc, parameters);

    /// <summary>
    /// Order matters: the message is built and logged before the call runs, so argument values are
    /// formatted as they were beforehand. The same prefix then heads either the exception entry or
    /// the END line.
    /// </summary>
    private T InvokeWithLog<T>(MethodInfo mi, Func<T> mc, object[] parameters)
    {
        string methodMsg = FullMethodMessage(mi, parameters);
        LogBeginMessage(methodMsg);
        T result;
        try
        {
            // The delegate does the real work. Any exception it throws is caught below.
            result = mc();
        }
        catch (Exception ex)
        {
            // The failure is logged with the same method and argument text as the BEGIN line.
            // "throw;" then rethrows the original exception with its stack trace.
            LogErrorMessage(methodMsg, ex);
            throw;
        }
        // The logger may replace an enumerable result with a tracing wrapper. The cast turns the
        // returned object back into T.
        return (T)LogFUnctionReturnMessage(methodMsg, result);
    }

    /// <summary>
    /// Formats the END line and returns the value the caller will receive, which may be a
    /// replacement for the provider's result.
    /// </summary>
    private object LogFUnctionReturnMessage(string loggerPrefix, object result)
    {
        string endMessage;
        object returnValue = result;

        //Set return value string
        bool doAsString = (returnValue is VfsNode || returnValue is string || 
            returnValue is NodePath);
        // string implements IEnumerable, so strings, VfsNode and NodePath are kept out of sequence
        // handling and logged as single values.
        var anEnumerable = doAsString ? null : returnValue as System.Collections.IEnumerable;
        // The caller receives the object from TraceWithPrefix rather than the provider's sequence.
        // The items are handed to the log writer under the given prefix, so the END line does not
        // list them.
        if (anEnumerable != null) returnValue = EnumerableExtensions.TraceWithPrefix(anEnumerable.Cast<object>(), txtLogFile, "VfsProviderLogDecorator  - enumerating object: ");
        // For non-sequence results the text comes from LogReturnType. A NodePath result, for
        // example, gives "Return Value - " followed by its ToString text.
        string decoratedReturnType = (anEnumerable != null ? "IEnumerable - attached WithLog() extension method" : LogReturnType(returnValue));
        endMessage = "Return Value - " + decoratedReturnType;

        //Record the result to the log
        LogMessage("END - " + loggerPrefix + endMessage + Environment.NewLine, LogLevel.Info);

        //provide the result back
        return returnValue;
    }

    private string LogReturnType(object value)
    {
        // A VfsNode result is logged by its full path, not by ToString().
        if (value is VfsNode i) return VfsNodeExtensions.GetFullPath(i).FullPath;
        // Any other result is logged with ToString. Null gives NullText, so a failed lookup that
        // returns null shows "<NULL>".
        return value != null ? value.ToString() : NullText;
    }

    /// <summary>
    /// Logs a message for an exception.
    /// </summary>
    /// <param name="loggerPrefix">loggerPrefix.</param>
    /// <param name="exception">exception.</param>
    private void LogErrorMessage(string loggerPrefix, Exception exception)
    {
        // Concatenating the exception uses Exception.ToString, which includes the type, message,
        // inner exceptions and stack trace.
        string msg = "!!!EXCEPTION!!! - "
                     + loggerPrefix + Environment.NewLine
                     + exception + Environment.NewLine;
        LogMessage(msg, LogLevel.Error); 
    }

    /// <summary>
    /// Logs the begin message.
    /// </summary>
    /// <param name="loggerPrefix">loggerPrefix.</param>
    private void LogBeginMessage(string loggerPrefix) => LogMessage("BEGIN - " + loggerPrefix, LogLevel.Info);

    /// <summary>
    /// Logs a <see cref="Rebex.LogLevel"/> message.
    /// </summary>
    /// <param name="msg">msg.</param>
    /// <param name="aLevel">A level.</param>
    private void LogMessage(string msg, LogLevel aLevel = LogLevel.Info) 
        => txtLogFile.Write(aLevel, WrappedProvider.GetType(), WrappedProvider.GetHashCode(), logHeader, msg);


    /// <summary>
    /// Returns the full message for the <see cref="MethodInfo"/> and parameter data.
    /// Each parameter name and value is followed by <see cref="Environment.NewLine"/>.
    /// </summary>
    /// <param name="aMethod">The method.</param>
    /// <param name="parameters">The parameters.</param>
    /// <returns>System.String.</returns>
    private string FullMethodMessage(MethodInfo aMethod, object[] parameters)
    {
        // Builds the method name on its own line, then one "name - value" line per declared
        // parameter. For Child(NodePath path, string name) called with name "x", this gives
        // "Child", a path line, and "name - x". Values are written by TextAppender.
        StringBuilder builder = new StringBuilder();
        builder.Append(aMethod.Name).AppendLine();

        // Parameters come from the reflected signature. The parameters array is indexed by the
        // same position, so it needs at least as many entries as the signature has.
        var methodParams = aMethod.GetParameters();
        for (int i = 0; i < methodParams.Length; i++)
        {
            builder.Append(methodParams[i].Name);
            builder.Append(ParameterSeparator);
            TextAppender.AppendValue(builder, parameters[i]);
            builder.AppendLine();
        }
        return builder.ToString();
    }
    #endregion

    /// <summary>
    /// Shared object whose only job is to appear in the END line of Dispose.
    /// </summary>
    private class DisposedMarker
    {
        /// <summary>
        /// Text that ToString returns, so it is what the log shows for a completed Dispose.
        /// </summary>
        private const string RIP = "<<disposed>";

        public override string ToString() => RIP;

        /// <summary>
        /// One shared instance is enough, since only its ToString text is ever used.
        /// </summary>
        public static readonly DisposedMarker Instance = new DisposedMarker();
    }
}
