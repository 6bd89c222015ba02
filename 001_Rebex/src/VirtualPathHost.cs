using System;
using System.IO;
using System.Collections.Concurrent;

public class VirtualPathHost : ServerUser, IPropertyBag
{

    /// <summary>
    /// Initializes a new instance using the specified user credentials.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    public VirtualPathHost(string userName, string password) : this(userName, password, (string)null, null, AccessLevel2.Default) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials and virtual root path.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="virtualRootPath">The virtual root path.</param>
    public VirtualPathHost(string userName, string password, string virtualRootPath) : this(userName, password, virtualRootPath, null, AccessLevel2.Default) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials, file system provider and virtual root path.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="fileSystem">The file system provider.</param>
    /// <param name="virtualRootPath">The virtual root path within the provider.</param>
    public VirtualPathHost(string userName, string password, FileSystemBase2 fileSystem, string virtualRootPath) : this(userName, password, fileSystem, virtualRootPath, null, AccessLevel2.Default) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials, virtual root path and application path.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="virtualRootPath">The virtual root path.</param>
    /// <param name="applicationPath">The application path within the virtual root.</param>
    public VirtualPathHost(string userName, string password, string virtualRootPath, string applicationPath) : this(userName, password, (FileSystemBase2)null, virtualRootPath, applicationPath, AccessLevel2.Default) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials, file system provider, virtual root path and application path.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="fileSystem">The file system provider.</param>
    /// <param name="virtualRootPath">The virtual root path within the provider.</param>
    /// <param name="applicationPath">The application path within the virtual root.</param>
    public VirtualPathHost(string userName, string password, FileSystemBase2 fileSystem, string virtualRootPath, string applicationPath) : this(userName, password, fileSystem, virtualRootPath, applicationPath, AccessLevel2.Default) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials and shell type.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="shellType">The shell type.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="shellType" /> is not valid.
    /// </exception>
    public VirtualPathHost(string userName, string password, AccessLevel2 shellType) : this(userName, password, (string)null, null, shellType) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials, virtual root path and shell type.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="virtualRootPath">The virtual root path.</param>
    /// <param name="shellType">The shell type.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="shellType" /> is not valid.
    /// </exception>
    public VirtualPathHost(string userName, string password, string virtualRootPath, AccessLevel2 shellType) : this(userName, password, virtualRootPath, null, shellType) { }

    /// <summary>
    /// Initializes a new instance using the specified user credentials, file system provider, virtual root path and shell type.
    /// </summary>
    /// <param name="userName">The user name.</param>
    /// <param name="password">The password.</param>
    /// <param name="fileSystem">The file system provider.</param>
    /// <param name="virtualRootPath">The virtual root path within the provider.</param>
    /// <param name="shellType">The shell type.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="shellType" /> is not valid.
    /// </exception>
    public VirtualPathHost(string userName, string password, FileSystemBase2 fileSystem, string virtualRootPath, AccessLevel2 shellType) : this(userName, password, fileSystem, virtualRootPath, null, shellType) { }

    internal VirtualPathHost(string userName, string password, string virtualRootPath, string applicationPath, AccessLevel2 shellType)
        : this(userName, password, null, virtualRootPath, applicationPath, shellType) { }

    private readonly object syncRoot = new object();

    internal VirtualPathHost(string userName, string password, FileSystemBase2 fileProvider, string virtualRootPath, string applicationPath, AccessLevel2 shellType)
        : base(userName, password)
    {
        // Without a virtual root or a provider the host has no file system and no application path, so
        // GetApplicationPath falls back to "/" and Shell reports LimitedShell.
        if(virtualRootPath != null || fileProvider != null)
        {
            Initialize(fileProvider, virtualRootPath);
            // Normalizes the application path to a rooted forward-slash form, e.g. "app\sub"
            // becomes "/app/sub" and null or empty becomes "/".
            if (String.IsNullOrEmpty(applicationPath)) this.applicationPath = "/";
            else if (!(this.applicationPath = applicationPath.Replace(@"\", "/")).StartsWith("/"))
            {
                this.applicationPath = "/" + this.applicationPath;
            }
        }
        // Only Default, LimitedShell and FullShell are accepted; any other value fails construction even when no
        // virtual root was given.
        switch (shellType)
        {
            case AccessLevel2.Default:
            case AccessLevel2.LimitedShell:
            case AccessLevel2.FullShell:
                this.shellType = shellType;
                break;
            default:
                throw ArgumentChecks.CreateArgumentOutOfRangeException("shellType", shellType, "Unsupported shell type.");
        }
    }

    /// <summary>
    /// Wraps a plain user with no virtual root, so the wrapper exposes no file system and its shell
    /// kind resolves to LimitedShell.
    /// </summary>
    private VirtualPathHost(ServerUser user) : base(user) { }

    /// <summary>
    /// Reuses the instance when the user already is a VirtualPathHost, so its root and options are
    /// kept; otherwise a root-less wrapper is built.
    /// </summary>
    internal static VirtualPathHost FromHostingContext(ServerUser user)
    {
        return user as VirtualPathHost ?? new VirtualPathHost(user);
    }

    private static string CheckEffectiveVirtualRootPath(string virtualRootPath)
    {
        if (virtualRootPath == null) return null;

        // A relative path is rejected before GetFullPath, which would otherwise resolve it against
        // the process's current directory.
        if (!Path.IsPathRooted(virtualRootPath)) throw new ArgumentException("Full path required.");

        // A UNC path needs a share segment after the server, e.g. "\\srv\share" passes while
        // "\\srv" and "\\srv\" fail.
        if (virtualRootPath.StartsWith(@"\\"))
        {
            int sepPos = virtualRootPath.IndexOf(@"\", 2);
            if (sepPos < 0 || sepPos == virtualRootPath.Length - 1)
            {
                throw new ArgumentException("Invalid UNC path.", nameof(virtualRootPath));
            }
        }
        virtualRootPath = Path.GetFullPath(virtualRootPath);

        // The root must exist at setup time; a missing directory is reported here rather than at
        // first access.
        if (!ArgumentFormatter.DirectoryExists(virtualRootPath)) throw new ArgumentException("Existing path required.", nameof(virtualRootPath));

        return virtualRootPath;
    }

    /// <summary>
    /// Sets the virtual root directory.
    /// </summary>
    /// <param name="fileProvider">The file system provider, or <see langword="null" /> to use a local directory.</param>
    /// <param name="virtualRootPath">The virtual root path.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="fileProvider" /> and <paramref name="virtualRootPath"/> are both <see langword="null" />.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="virtualRootPath" /> does not exist.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="fileProvider" /> is <see langword="null" /> and <paramref name="virtualRootPath" /> is not absolute.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="fileProvider" /> does not support the required API.
    /// </exception>
    public void Initialize(FileSystemBase2 fileProvider, string virtualRootPath = null)
    {
        IFileSystem fs = null;
        if (fileProvider == null)
        {
            if (virtualRootPath == null) throw new ArgumentException("Either the provider or the virtual root path must be non-null.", "provider");
            virtualRootPath = CheckEffectiveVirtualRootPath(virtualRootPath);
        }
        else
        {
            // Inside a provider a missing root means the provider's own root "/".
            if (virtualRootPath == null)
                virtualRootPath = "/";

            IInstanceFactory factory = fileProvider;
            IVfsProvider rootDir = factory.Create<IVfsProvider>();
            FileSystemRootProvider ap = factory.Create<FileSystemRootProvider>();
            if (rootDir != null && ap != null)
            {
                // Provider paths are addressed as the provider's name (Description), a colon, then the root
                // path.
                var rootNode = new NodePath(rootDir.Description + ":" + virtualRootPath);
                if (!((INodeQuery)rootDir).CanAdoptPath(rootNode)) throw new ArgumentException("Existing path required.", nameof(virtualRootPath));
                fs = ap.FileSystem;
            }
            // Raised both when the provider lacks either interface and when it yields no file
            // system.
            if (fs == null) throw new InvalidOperationException("The specified file system provider does not support the required API.");
        }

        // File system and root path are swapped together under the lock so CreateFileSystem never
        // sees one without the other.
        lock (syncRoot)
        {
            this.fileSystem = fs;
            this.virtualRootPath = virtualRootPath;
        }
    }

    internal IFileSystem CreateFileSystem(FileServer executer, ClientSession sessionProvider, ILogger2 channelStd)
    {
        IFileSystem virtualRootDir;
        string virtualRootPath;
        // Both fields are read under the same lock that Initialize writes them with, giving a
        // consistent pair.
        lock (syncRoot)
        {
            virtualRootDir = this.fileSystem;
            virtualRootPath = this.virtualRootPath;
        }
        // No root path means file access is disabled for this user and callers get null.
        if (virtualRootPath == null) return null;
        if (virtualRootDir == null)
        {
            // A null file system here means a local-disk root, so the server supplies its own
            // handler.
            virtualRootDir = executer.CreateSessionHandler();
            if(virtualRootDir == null) return null;
        }
        // Read once into a local so a concurrent SetValue cannot change it between the check and
        // the wrap.
        var fileImpersonator = runImpersonatedFunc;
        if (fileImpersonator != null)
        {
            // Every file operation on the root is then routed through the impersonation delegate.
            virtualRootDir = new FileSystemInvoker(virtualRootDir, fileImpersonator);
        }
        return new EventingFileSystem(executer, sessionProvider, virtualRootDir, virtualRootPath, this, channelStd);
    }

    #region "client-specific options"

    /// <summary>
    /// Only the impersonation delegate is exposed; any other option name throws rather than
    /// returning null.
    /// </summary>
    object IPropertyBag.GetValue(string name)
    {
        if (name == RunImpersonatedFuncOption) return this.runImpersonatedFunc;
        throw new InvalidOperationException("Unsupported option.");
    }
    void IPropertyBag.SetValue(string name, object value)
    {
        if (name == RunImpersonatedFuncOption)
        {
            // Null clears the delegate so later file systems are created without impersonation.
            if (value == null)
            {
                runImpersonatedFunc = null;
                return;
            }
            var func = value as Func<Func<object>, object>;
            // Any value that is not a Func<Func<object>, object> is rejected and leaves the
            // current delegate in place.
            if (func == null) throw new ArgumentException("Invalid argument.", nameof(value));
            runImpersonatedFunc = func;
            return;
        }
        throw new InvalidOperationException("Unsupported option.");
    }
    #endregion

    internal string GetApplicationPath()
    {
        return applicationPath ?? "/";
    }
    internal AccessLevel2 Shell
    {
        get
        {
            var shellType = this.shellType;
            // Without a virtual root the configured shell kind is ignored and LimitedShell is always
            // reported.
            if (virtualRootPath == null)
            {
                shellType = AccessLevel2.LimitedShell;
            }
            else if (shellType == default(AccessLevel2))
            {
                shellType = AccessLevel2.FullShell;
                if (shellType == default(AccessLevel2)) shellType = AccessLevel2.LimitedShell;
            }
            return shellType;
        }
    }

    private string applicationPath;

    private IFileSystem fileSystem;
    private string virtualRootPath;

    private AccessLevel2 shellType;

    private const string RunImpersonatedFuncOption = "RunImpersonatedFunc";
    private Func<Func<object>, object> runImpersonatedFunc;
}
