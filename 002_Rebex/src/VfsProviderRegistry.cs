using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rebex.IO.FileSystem;

/// <summary>
/// Provides a registry of file system providers by protocol name.
/// </summary>
internal static class VfsProviderRegistry {
    #region public static members

    /// <summary>
    /// Provides the requested node for the specified path.
    /// </summary>
    /// <param name="nodePath">Path to the node to manipulate.</param>
    /// <returns>A reference to file system node represented by the specified path.</returns>
    /// <exception cref="ArgumentException"><paramref name="nodePath"/> is a relative path.</exception>
    /// <exception cref="FileSystemException">there is no provider registered for the root of <paramref name="nodePath"/>.</exception>
    public static INode GetNode(INodePath nodePath) {
        // A relative path has no root that could select a provider; the exception message is the
        // parameter name.
        if (nodePath.IsRelative) {
            throw new ArgumentException(nameof(nodePath));
        }

        // The provider registered for the root name must also implement INodeResolver, otherwise
        // the cast throws InvalidCastException.
        return ((INodeResolver)GetProvider(nodePath.RootName)).SelectNode(nodePath);
    }

    /// <summary>
    /// Returns <see cref="IDocument"/> instance for the specified protocol.
    /// </summary>
    /// <param name="protocolName">Name of the protocol.</param>
    /// <returns><see cref="IDocument"/> instance registered for the specified protocol.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="protocolName"/> is null.</exception>
    /// <exception cref="FileSystemException">there is no <see cref="IDocument"/> instance registered
    /// for the specified protocol.</exception>
    public static IDocument GetProvider(string protocolName) {
        // A null protocolName throws ArgumentNullException from the dictionary lookup.
        IDocument result = GetRegisteredProvider(protocolName);
        if (result is null) {
            throw new FileSystemException(StringFormatter.Format(ProviderIsNotRegisteredMessageText, new object[] { protocolName }));
        }

        return result;
    }

    /// <summary>
    /// Retrieves a <see cref="IDocument"/> that is registered for the specified protocol.
    /// </summary>
    /// <param name="protocolName">Name of the protocol.</param>
    /// <param name="defaultValue">What will be returned in a case when specified protocol is not registered.</param>
    /// <returns><see cref="IDocument"/> instance registered for the specified protocol if exists,
    /// otherwise <paramref name="defaultValue"/> will be returned.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="protocolName"/> is null.</exception>
    public static IDocument GetProviderOrDefault(string protocolName, IDocument defaultValue) {
        // Only an absent registration yields defaultValue, because RegisterProvider never stores
        // null.
        return GetRegisteredProvider(protocolName) ?? defaultValue;
    }

    /// <summary>
    /// Registers the specified <see cref="IDocument"/>.
    /// </summary>
    /// <param name="protocolName">Name of the protocol.</param>
    /// <param name="vfsProviderBase">Provider instance.</param>
    /// <exception cref="ArgumentNullException"><paramref name="protocolName"/> is null or
    /// <paramref name="vfsProviderBase" /> is null.</exception>
    /// <exception cref="ArgumentException">a provider with the specified protocol
    /// is already registered.</exception>
    public static void RegisterProvider(string protocolName, IDocument vfsProviderBase) {
        if (protocolName is null) {
            throw new ArgumentNullException(nameof(protocolName));
        }

        if (vfsProviderBase is null) {
            throw new ArgumentNullException(nameof(vfsProviderBase));
        }

        // ContainsKey is an early check; TryAdd is the atomic one, so when two callers race for
        // the same name exactly one succeeds and the other gets ArgumentException.
        if (virtualFileSystemProviders.ContainsKey(protocolName) ||
            !virtualFileSystemProviders.TryAdd(protocolName, vfsProviderBase)) {
            throw new ArgumentException(StringFormatter.Format(ProviderAlreadyRegisteredMessageText, new object[] { protocolName }),
                nameof(protocolName));
        }
    }

    /// <summary>
    /// Removes the provider registered for the specified protocol, if any.
    /// </summary>
    /// <param name="protocolName">Name of the protocol.</param>
    /// <exception cref="ArgumentNullException"><paramref name="protocolName"/> is null.</exception>
    public static void UnregisterProvider(string protocolName) {
        if (protocolName is null) {
            throw new ArgumentNullException(nameof(protocolName));
        }

        // Removing a protocol that is not registered does nothing and does not throw.
        virtualFileSystemProviders.TryRemove(protocolName, out _);
    }

    /// <summary>
    /// Returns <b>true</b> if the specified path represents an existing node;
    /// otherwise, <b>false</b>.
    /// </summary>
    /// <param name="nodePath">Path to the node to manipulate.</param>
    /// <returns><b>True</b> if the specified path points to an existing node;
    /// otherwise, <b>false</b>.</returns>
    /// <exception cref="ArgumentException"><paramref name="nodePath"/> is a relative path.</exception>
    /// <exception cref="FileSystemException">there is no provider registered for the root of <paramref name="nodePath"/>.</exception>
    public static bool NodeExists(INodePath nodePath) {
        if (nodePath.IsRelative) {
            throw new ArgumentException(nameof(nodePath));
        }

        return ((INodeResolver)GetProvider(nodePath.RootName)).HasPath(nodePath);
    }

    /// <summary>
    /// Returns registered protocols.
    /// </summary>
    /// <returns>An <see cref="IEnumerable{String}"/> containing names of registered protocols.</returns>
    public static IEnumerable<string> GetRegisteredProtocols() {
        // Keys and Values of a ConcurrentDictionary are snapshots, so later registrations do not
        // show up in a result already returned.
        return virtualFileSystemProviders.Keys;
    }

    /// <summary>
    /// Returns registered providers.
    /// </summary>
    /// <returns>An <see cref="IEnumerable{IDocument}"/> containing registered providers.</returns>
    internal static IEnumerable<IDocument> GetProviders() {
        return virtualFileSystemProviders.Values;
    }

    /// <summary>
    /// Returns the shared formatter instance.
    /// </summary>
    public static ITextFormatter2 Settings {
        get => settings;
    }

    private static IDocument GetRegisteredProvider(string protocolName) {
        // Keys are compared with the default string comparer, so protocol names are
        // case-sensitive.
        virtualFileSystemProviders.TryGetValue(protocolName, out IDocument vfsProviderBase);
        return vfsProviderBase;
    }

    #endregion

    #region private fields

    /// <summary>
    /// A concurrent dictionary lets registration, removal and lookup run from several threads
    /// without extra locking.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IDocument> virtualFileSystemProviders =
        new ConcurrentDictionary<string, IDocument>();

    private const string ProviderAlreadyRegisteredMessageText = "VFS provider already registered for protocol {0}.";
    private const string ProviderIsNotRegisteredMessageText = "VFS provider is not registered for protocol {0}.";

    /// <summary>
    /// A single instance is created with the type and shared by every caller of Settings.
    /// </summary>
    private static readonly ITextFormatter2 settings = new CachedNameGenerator();

    #endregion
}
