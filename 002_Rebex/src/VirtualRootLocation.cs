using System;
using System.IO;

/// <summary>
/// Holds an optional root folder plus file system provider and opens logged sessions rooted there.
/// Root and provider are swapped together under _SyncLock so a session never pairs one root with
/// another provider.
/// </summary>
internal class VirtualRootLocation : ServerUser, IPropertyBag
{
    private const string RunImpersonatedFuncOption = "RunImpersonatedFunc";

    private ISessionClient fileSystemProvider;
    private string virtualRootPath;
    private string virtualName;

    private AuthMethod2 shellType;
    private readonly object _SyncLock = new object();
    private Func<Func<object>, object> runImpersonatedFunc;

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    public VirtualRootLocation(string werInterpreterPath, string commandName)
        : this(werInterpreterPath, commandName, (string)null, null,
            AuthMethod2.Password)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="wrappersPath">The directory that contains wrappers; or
    /// null or an empty string to use the current directory.</param>
    public VirtualRootLocation(string werInterpreterPath, string commandName, string wrappersPath)
        : this(werInterpreterPath, commandName, wrappersPath, null,
            AuthMethod2.Password)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="wrappersPath">The directory that contains wrappers.
    /// </param>
    /// <param name="fileSystemProvider">The file system provider to be used for
    /// looking up the virtual root for getting wrappers.</param>
    public VirtualRootLocation(string werInterpreterPath, string commandName,
        EntryFilter fileSystemProvider, string wrappersPath)
        : this(werInterpreterPath, commandName, fileSystemProvider, wrappersPath, null,
            AuthMethod2.Password)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="shellType">The type of shell to be used for selecting
    /// script.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">shell is not one
    /// of the defined values.</exception>
    public VirtualRootLocation(string werInterpreterPath, string commandName, AuthMethod2 shellType)
        : this(werInterpreterPath, commandName, (string)null, null, shellType)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="wrappersPath">The directory that contains wrappers; or
    /// null or an empty string to use the current directory.</param>
    /// <param name="shellType">The type of shell to be used for selecting
    /// script.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">shell is not one
    /// of the defined values.</exception>
    public VirtualRootLocation(string werInterpreterPath, string commandName,
        string wrappersPath, AuthMethod2 shellType)
        : this(werInterpreterPath, commandName, wrappersPath, null, shellType)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="wrappersPath">The directory that contains wrappers; or
    /// null or an empty string to use the current directory.</param>
    /// <param name="fileSystemProvider">The file system provider to be used for
    /// looking up the virtual root for getting wrappers.</param>
    /// <param name="shellType">The type of shell to be used for selecting
    /// script.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">shell is not one
    /// of the defined values.</exception>       
    public VirtualRootLocation(string werInterpreterPath, string commandName,
        EntryFilter fileSystemProvider, string wrappersPath, AuthMethod2 shellType)
        : this(werInterpreterPath, commandName, fileSystemProvider, wrappersPath, null, shellType)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="virtualRootPath">The directory that contains wrappers; or
    /// null or an empty string to use the current directory.</param>
    /// <param name="virtualName">The name of the virtual file to execute; or
    /// null or an empty string to use the wrappers path as the virtual name.
    /// </param>
    public VirtualRootLocation(string werInterpreterPath, string commandName,
        string virtualRootPath, string virtualName)
        : this(werInterpreterPath, commandName, null, virtualRootPath,
        virtualName, AuthMethod2.Password)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="fileSystemProvider">The file system provider to be used for
    /// looking up the virtual root for getting wrappers.</param>
    /// <param name="virtualRootPath">The directory that contains wrappers; or
    /// null or an empty string to use the current directory.</param>
    /// <param name="virtualName">The name of the virtual file to execute; or
    /// null or an empty string to use the wrappers path as the virtual name.
    /// </param>
    public VirtualRootLocation(string werInterpreterPath, string commandName,
        EntryFilter fileSystemProvider, string virtualRootPath, string virtualName)
        : this(werInterpreterPath, commandName, fileSystemProvider, virtualRootPath,
        virtualName, AuthMethod2.Password)
    {
    }

    internal VirtualRootLocation(string werInterpreterPath, string commandName,
        string wrappersPath, string virtualName, AuthMethod2 shellType)
        : this(werInterpreterPath, commandName, null, wrappersPath, virtualName, shellType)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRootLocation" />
    /// class with the specified parameters.
    /// </summary>
    /// <param name="werInterpreterPath">The phsyical path of Wer interpreter.<
    /// /param>
    /// <param name="commandName">The command to execute; or null or an empty
    /// <paramref name="commandName" />, if WerInterpreter is to be started and
    /// interpret the commands.</param>
    /// <param name="fileSystemProvider">The file system provider to be used for
    /// looking up the virtual root for getting wrappers.</param>
    /// <param name="virtualRootPath">The directory that contains wrappers; or
    /// null or an empty string to use the current directory.</param>
    /// <param name="virtualName">The name of the virtual file to execute; or
    /// null or an empty string to use the wrappers path as the virtual name.
    /// </param>
    /// <param name="shellType">The type of shell to be used for selecting
    /// script.</param>
    internal VirtualRootLocation(string werInterpreterPath, string commandName,
        EntryFilter fileSystemProvider, string virtualRootPath, string virtualName,
        AuthMethod2 shellType)
        : base(werInterpreterPath, commandName)
    {
        // With a null root nothing is initialized, so the virtual name stays null and sessions are
        // not created until Initialize is called.
        if (virtualRootPath != null)
        {
            this.Initialize(fileSystemProvider, virtualRootPath);
            // Backslashes become forward slashes and empty becomes "/". For example, "sub\dir"
            // becomes "sub/dir", and the next line makes it "/sub/dir".
            this.virtualName = string.IsNullOrEmpty(virtualName) ? "/" : virtualName.Replace("\\", "/");
            if (!this.virtualName.StartsWith("/")) this.virtualName = "/" + this.virtualName;
        }

        // Only these three values are accepted, so later code can rely on shellType being one of
        // them. Anything else, including undefined enum casts, is rejected.
        switch (shellType)
        {
            case AuthMethod2.Password:
            case AuthMethod2.Disabled:
            case AuthMethod2.Enabled:
                this.shellType = shellType;
                break;
            default:
                throw ArgumentHelper.ArgumentOutOfRange("shellType", shellType, "Unsupported shell type.");
        }
    }

    private VirtualRootLocation(ServerUser source)
        : base(source)
    {
    }

    /// <summary>
    /// Reuses the instance when the user already is a VirtualRootLocation. Otherwise it copies the
    /// base user into a new wrapper that has no root, so ShellKind reports Disabled and
    /// CreateSession returns null.
    /// </summary>
    internal static VirtualRootLocation Wrap(ServerUser source)
    {
        return source as VirtualRootLocation ?? new VirtualRootLocation(source);
    }

    /// <summary>
    /// A null root passes through as null. Any other path must be absolute, well formed and an
    /// existing directory, or an ArgumentException is thrown.
    /// </summary>
    private static string NormalizeRootPath(string virtualRootPath)
    {
        if (virtualRootPath == null) return null;

        if (!Path.IsPathRooted(virtualRootPath)) throw new ArgumentException("Full path required.");
        // A UNC path needs a server and a share after the leading "\\". "\\srv" (no separator) and
        // "\\srv\" (separator last) are rejected, while "\\srv\share" passes.
        if (virtualRootPath.StartsWith(@"\\"))
        {
            int separatorIndex = virtualRootPath.IndexOf(@"\", 2);
            if (separatorIndex < 0 || separatorIndex == virtualRootPath.Length - 1)
                throw new ArgumentException("Invalid UNC path.", nameof(virtualRootPath));
        }

        // Resolves "." and ".." segments before the existence check, so the stored root is the one
        // that was checked.
        virtualRootPath = Path.GetFullPath(virtualRootPath);

        if (!PathNormalizer.DirectoryExists(virtualRootPath))
            throw new ArgumentException("Existing path required.", nameof(virtualRootPath));

        return virtualRootPath;
    }

    /// <summary>
    /// Either a provider or a root path is required. Fields are assigned only after every check
    /// passes, so a failed call leaves the previous root and provider in place.
    /// </summary>
    public void Initialize(EntryFilter provider, string virtualRootPath = null)
    {
        ISessionClient newFileSystemProvider = null;

        // Without a provider the root is a local or UNC folder, and the provider is left null so
        // CreateSession falls back to the server's default.
        if (provider == null)
        {
            if (virtualRootPath == null)
                throw new ArgumentException("Either the provider or the virtual root path must be non-null.", nameof(provider));
            virtualRootPath = NormalizeRootPath(virtualRootPath);
        }
        else
        {
            // With a provider the root is a virtual path inside that provider, defaulting to its
            // top "/".
            virtualRootPath = virtualRootPath ?? "/";

            if (provider is IObjectFactory2 factory)
            {
                var document = factory.Create3<IDocument>();
                var clientProvider = factory.Create3<IClientProvider>();

                if (document != null && clientProvider != null)
                {
                    // The path is qualified with the document's name, for example "name:/data",
                    // before asking the document whether it exists.
                    var path = new INodePath(document.DetachedName2 + ":" + virtualRootPath);
                    if (!((INodeResolver)document).HasPath(path)) throw new ArgumentException("Existing path required.", nameof(virtualRootPath));
                    newFileSystemProvider = clientProvider.Client;
                }
            }

            // A provider that is not a factory, or that yields no document or client, cannot be
            // used and is refused here rather than at session time.
            if (newFileSystemProvider == null)
                throw new InvalidOperationException("The specified file system provider does not support the required API.");
        }

        lock (_SyncLock)
        {
            this.fileSystemProvider = newFileSystemProvider;
            this.virtualRootPath = virtualRootPath;
        }
    }

    /// <summary>
    /// Returns null when no root has been set or no provider can be obtained, so callers must
    /// handle a missing session.
    /// </summary>
    internal ISessionClient CreateSession(Server2 server, SessionContext context, ILogger2 logger)
    {
        ISessionClient fileSystemProvider;
        string virtualRootPath;

        // Both fields are read in one lock so the pair is consistent even if Initialize runs
        // concurrently.
        lock (_SyncLock)
        {
            fileSystemProvider = this.fileSystemProvider;
            virtualRootPath = this.virtualRootPath;
        }

        if (virtualRootPath == null)
            return null;

        // A local root carries no provider of its own, so one is created from the server for each
        // session.
        if (fileSystemProvider == null)
        {
            fileSystemProvider = server.CreateAuthenticator();
            if (fileSystemProvider == null)
                return null;
        }

        // Copied to a local first so a concurrent SetValue cannot change the delegate between the
        // null check and its use.
        var runImpersonatedFunc = this.runImpersonatedFunc;
        // When an impersonation delegate is set, file system calls are routed through it. Logging
        // wraps outermost, so it sees every call.
        if (runImpersonatedFunc != null)
            fileSystemProvider = new DispatchingFileSystem(fileSystemProvider, runImpersonatedFunc);

        return new LoggingFileSystem(server, context, fileSystemProvider, virtualRootPath, this, logger);
    }

    object IPropertyBag.GetValue(string option)
    {
        // "RunImpersonatedFunc" is the only supported option, for both reading and writing.
        if (option != "RunImpersonatedFunc") throw new InvalidOperationException("Unsupported option.");
        return this.runImpersonatedFunc;
    }

    void IPropertyBag.SetValue(string option, object value)
    {
        if (option != "RunImpersonatedFunc") throw new InvalidOperationException("Unsupported option.");

        var func = value as Func<Func<object>, object>;

        // Null clears the delegate and turns impersonation off. Any non-null value of another type
        // is rejected rather than ignored.
        if (value == null)
        {
            this.runImpersonatedFunc = null;
            return;
        }

        if (func == null) throw new ArgumentException("Invalid argument.", nameof(value));
        this.runImpersonatedFunc = func;
    }

    /// <summary>
    /// Falls back to "/" when no root was given, since the constructor sets the name only together
    /// with a root.
    /// </summary>
    internal string GetVirtualPath() => virtualName ?? "/";

    /// <summary>
    /// Without a root the shell is always Disabled. With a root, Password is reported as Enabled,
    /// and Disabled or Enabled are returned unchanged.
    /// </summary>
    internal AuthMethod2 ShellKind
    {
        get
        {
            var specificShellType = shellType;
            if (virtualRootPath == null)
            {
                specificShellType = AuthMethod2.Disabled;
            }
            else if (specificShellType == AuthMethod2.Password)
            {
                specificShellType = AuthMethod2.Enabled;
            }
            return specificShellType;
        }
    }
}
