/*
 * Keeps one process-wide table from protocol name to VFS provider in a ConcurrentDictionary, so
 * registering, removing and looking up can happen from several threads. Path-based calls refuse a
 * root path, take the path's Protocol to pick the provider, and then ask that provider, through
 * INodeQuery, for the node or whether it can adopt the path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rebex.IO.FileSystem;

internal static class ProviderRegistry
{
	#region data members

	private const string AlreadyRegisteredMessage = "VFS provider already registered for protocol {0}.";
	private const string NotRegisteredMessage = "VFS provider is not registered for protocol {0}.";

	/// <summary>
	/// Keys use the default string comparison, which is ordinal and case-sensitive, so names that
	/// differ only in case are separate entries.
	/// </summary>
	readonly static ConcurrentDictionary<string, IVfsProvider> providers =
		new ConcurrentDictionary<string, IVfsProvider>();

	readonly static IVfsFactory factory = new UniqueNameGenerator();

	#endregion

	#region static

	public static VfsNode GetNode(NodePath nodePath) {
		// A path with a protocol is required because the protocol part selects the provider. The empty
		// path throws ArgumentException.
		if (nodePath.IsRoot) {
			throw new System.ArgumentException("nodePath");
		}
		// The provider must also implement INodeQuery; if it doesn't, the cast throws
		// InvalidCastException.
		return ((INodeQuery)GetProvider(nodePath.Protocol)).ExtractNode(nodePath);
	}

	public static IVfsProvider GetProvider(string protocolName) {
		IVfsProvider provider = FindProvider(protocolName);
		if (provider != null) return provider;
		throw new FileSystemException(StringFormatter.Format(NotRegisteredMessage, new object[] { protocolName }));
	}

	/// <summary>
	/// Unlike GetProvider, a missing protocol returns the fallback instead of throwing, and the
	/// fallback may itself be null.
	/// </summary>
	public static IVfsProvider GetProviderOrDefault(string protocolName, IVfsProvider fallbackVFSProvider) {
		IVfsProvider provider = FindProvider(protocolName);
		if (provider != null) return provider;
		return fallbackVFSProvider;
	}

	/// <summary>
	/// TryGetValue leaves provider null when the name is absent; a null name makes the dictionary
	/// throw ArgumentNullException.
	/// </summary>
	private static IVfsProvider FindProvider(string protocolName) {
		IVfsProvider provider;
		providers
			.TryGetValue(protocolName, out provider);
		return provider;
	}

	public static void RegisterProvider(string protocolName, IVfsProvider vfsProviderBase) {
		if (protocolName == null) {
			throw new System.ArgumentNullException("protocolName");
		}
		if (vfsProviderBase == null) {
			throw new System.ArgumentNullException("vfsProviderBase");
		}
		// If another thread adds the same name after ContainsKey, TryAdd returns false, so a
		// duplicate from a race also ends in the ArgumentException.
		if (!providers.ContainsKey(protocolName)
			&& providers.TryAdd(protocolName, vfsProviderBase)) return;

		throw new System.ArgumentException(StringFormatter.Format(AlreadyRegisteredMessage, new object[] { protocolName }), "protocolName");
	}

	public static void UnregisterProvider(string protocolName) {
		if (protocolName == null) {
			throw new System.ArgumentNullException("protocolName");
		}
		IVfsProvider removed;
		// Removing a name that isn't registered does nothing and raises no error.
		providers
			.TryRemove(protocolName, out removed);
	}

	public static bool NodeExists(NodePath path) {
		if (path.IsRoot) {
			throw new System.ArgumentException("nodePath");
		}
		return ((INodeQuery)GetProvider(path.Protocol)).CanAdoptPath(path);
	}


	public static IEnumerable<string> GetProtocolNames() {
		return providers.Keys;
	}

	internal static IEnumerable<IVfsProvider> GetProviders() {
		return providers.Values;
	}

	public static IVfsFactory Factory {
		get {
			return factory;
		}
	}

	#endregion
}
