/*
 * Reads and writes file timestamps through one shared node, and looks up protocol providers
 * through resolvers that can be stacked. FileTimes2 checks a path, asks the shared node whether it
 * holds that path, selects the node, and then reads or replaces one timestamp, converting between
 * local time and UTC at the edges. ProviderResolver answers lookups either from the process-wide
 * VfsProviderRegistry or from a private protocol dictionary. MergedResolver combines several
 * resolvers into one lookup in which earlier resolvers take priority. Several editing calls change
 * the resolver or registry in place and return it, rather than producing a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Timestamps come from the node as UTC, and only the getters without Utc in their names shift them
/// to local time. Every setter converts its value to UTC before writing it to the node.
/// </summary>
static class FileTimes2
{
	/// <summary>
	/// Returned for an absent path or a null node instead of throwing; it is the UTC instant of
	/// file time zero.
	/// </summary>
	public static readonly DateTime FileTimeEpoch = DateTime.FromFileTimeUtc(0);
	/// <summary>
	/// Every lookup goes through this one shared node, which is cast to INodeResolver at each use.
	/// </summary>
	private static readonly IDocument s_osspecific = ThisPcNode.Instance;
	/// <summary>
	/// Null throws ArgumentNullException, and empty or whitespace-only text such as "  " throws
	/// ArgumentException. All getters and setters call this first.
	/// </summary>
	public static void ValidatePath(string path)
	{
		if (path == null) throw new ArgumentNullException("path");
		if (path.Trim() == string.Empty) throw new ArgumentException("path");
	}
	public static DateTime GetCreationTime(string path)
	{
		return GetFileTime(path, i => i.Timestamps.Create).ToLocalTime();
	}
	public static DateTime GetCreationTimeUtc(string path)
	{
		return GetFileTime(path, i => i.Timestamps.Create);
	}
	public static DateTime GetLastAccessTime(string path)
	{
		return GetFileTime(path, i => i.Timestamps.Access).ToLocalTime();
	}
	public static DateTime GetLastAccessTimeUtc(string path)
	{
		return GetFileTime(path, i => i.Timestamps.Access);
	}
	public static DateTime GetLastWriteTime(string path)
	{
		return GetFileTime(path, i => i.Timestamps.Change).ToLocalTime();
	}
	public static DateTime GetLastWriteTimeUtc(string path)
	{
		return GetFileTime(path, i => i.Timestamps.Change);
	}
	public static void SetCreationTime(string path, DateTime creationTime)
	{
		SetFileTime(path, i => i.SetTimestamps(i.Timestamps.WithCreate(creationTime.ToUniversalTime())));
	}
	/// <summary>
	/// An Unspecified value is relabeled as Utc before the local setter runs, because
	/// ToUniversalTime would otherwise treat it as local and shift it by the zone offset. Local and
	/// Utc values pass through unchanged.
	/// </summary>
	public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc) => SetCreationTime(path, creationTimeUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(creationTimeUtc, DateTimeKind.Utc) : creationTimeUtc);
	public static void SetLastAccessTime(string path, DateTime lastAccessTime)
	{
		SetFileTime(path, i => i.SetTimestamps(i.Timestamps.WithAccess(lastAccessTime.ToUniversalTime())));
	}
	/// <summary>
	/// Uses the same Unspecified-to-Utc relabeling as SetCreationTimeUtc, so a UTC value with no
	/// kind is stored without an offset shift.
	/// </summary>
	public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc) => SetLastAccessTime(path, lastAccessTimeUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(lastAccessTimeUtc, DateTimeKind.Utc) : lastAccessTimeUtc);
	public static void SetLastWriteTime(string path, DateTime lastWriteTime)
	{
		SetFileTime(path, i => i.SetTimestamps(i.Timestamps.WithChange(lastWriteTime.ToUniversalTime())));
	}
	/// <summary>
	/// Uses the same Unspecified-to-Utc relabeling, so the stored change time is not shifted by the
	/// local zone offset.
	/// </summary>
	public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => SetLastWriteTime(path, lastWriteTimeUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(lastWriteTimeUtc, DateTimeKind.Utc) : lastWriteTimeUtc);
	/// <summary>
	/// A failed HasPath and a null node both yield FileTimeEpoch. Otherwise the selector picks one
	/// field from the node's Timestamps.
	/// </summary>
	private static DateTime GetFileTime(string path, Func<INode, DateTime> fx)
	{
		ValidatePath(path);
		if (!((INodeResolver)s_osspecific).HasPath((INodePath)path)) return FileTimeEpoch;
		INode node = ((INodeResolver)s_osspecific).SelectNode((INodePath)path);
		if (node == null) return FileTimeEpoch;
		return fx(node);
	}
	/// <summary>
	/// Unlike reading, a path the node doesn't know raises FileNotFoundException. The action builds
	/// a new timestamp set with one field replaced through WithCreate, WithAccess or WithChange and
	/// writes it back with SetTimestamps, so the other two fields keep the values just read.
	/// </summary>
	private static void SetFileTime(string path, Action<INode> fx)
	{
		ValidatePath(path);
		if (!((INodeResolver)s_osspecific).HasPath((INodePath)path)) throw new FileNotFoundException();
		INode node = ((INodeResolver)s_osspecific).SelectNode((INodePath)path);
		fx(node);
	}
}
/// <summary>
/// Merges several resolvers into one protocol table that is built once in the constructor. Later
/// changes to the inner resolvers don't reach that table, and WithProvider, WithoutProtocol and
/// Combine each return a new resolver.
/// </summary>
class MergedResolver : INodeQuery
{
	/// <summary>
	/// True when at least one inner resolver reports IsAvailable; an empty list gives false.
	/// </summary>
	private readonly bool m_canBeModified;
	/// <summary>
	/// Kept so that WithProvider and WithoutProtocol can build a new merge from the same inner
	/// resolvers.
	/// </summary>
	private readonly IEnumerable<INodeQuery> m_resolvers;
	public const string MultipleProvidersMessage = "Could not merge providers. Found {0} different providers for protocol '{1}'.";
	private readonly ILookup<string, IDocument> m_lookup;
	public MergedResolver(IEnumerable<INodeQuery> resolvers)
	{
		m_resolvers = resolvers;
		if (resolvers == null) throw new ArgumentNullException("resolvers");
		m_canBeModified = resolvers.Any(i => i.IsAvailable);
		// Holds one entry for each protocol each resolver reports, in resolver order. A resolver
		// that lists a protocol twice contributes two entries.
		var capabilities = resolvers
		  .SelectMany(i => i.GetProtocols(), (resolver, protocol) => new { Protocol = protocol, Resolver = resolver })
		  .ToArray();
		// Finds protocols reported more than once whose providers are not all the same instance.
		// The fold compares each provider by reference with the previous one and stops comparing
		// after the first mismatch. For example, two resolvers that both return provider P for
		// "ftp" form no duplicate, while P and Q for "ftp" do.
		var duplicates = capabilities.GroupBy(i => i.Protocol).Where(i => i.Count() > 1 && i.Aggregate(
			new { LastProvider = default(IDocument), AllReferenceEquals = true },
			(state, pair) =>
			{
				if (!state.AllReferenceEquals) return state;
				IDocument provider = pair.Resolver.FindProvider(pair.Protocol);
				return new { LastProvider = provider, AllReferenceEquals = state.LastProvider == null || provider == state.LastProvider };
			},
			state => !state.AllReferenceEquals)).ToArray();
		if (duplicates.Any())
		{
			var duplicate = duplicates.First();
			StringFormatter.Format(MultipleProvidersMessage, duplicate.Count(), duplicate.Key);
		}
		// Distinct collapses pairs with equal protocol and provider, since anonymous types compare
		// by value. The lookup keeps first-seen order, so FindProvider returns the provider from
		// the earliest resolver.
		m_lookup = capabilities
		  .Select(i => new { Protocol = i.Protocol, Provider = i.Resolver.FindProvider(i.Protocol) })
		  .Distinct().ToLookup(i => i.Protocol, i => i.Provider);
	}
	public bool IsAvailable => m_canBeModified;
	/// <summary>
	/// A protocol missing from the table gives an empty group, so this returns null instead of
	/// throwing.
	/// </summary>
	public IDocument FindProvider(string protocol) => m_lookup[protocol].FirstOrDefault();
	public IDocument FindProvider(string protocol, IDocument defaultValue)
	{
		var existing = FindProvider(protocol);
		if (existing == null) existing = defaultValue;
		return existing;
	}
	/// <summary>
	/// The node's DisplayName serves as the protocol key.
	/// </summary>
	public IDocument FindProviderForNode(INode node) => m_lookup[node.DisplayName].FirstOrDefault();
	public IDocument FindProviderForNode(INode node, IDocument defaultValue)
	{
		var existing = FindProviderForNode(node);
		if (existing == null) existing = defaultValue;
		return existing;
	}
	public IDocument FindProviderForPath(INodePath path) => m_lookup[path.Protocol].FirstOrDefault();
	public IDocument FindProviderForPath(INodePath path, IDocument defaultValue)
	{
		var existing = FindProviderForPath(path);
		if (existing == null) existing = defaultValue;
		return existing;
	}
	/// <summary>
	/// Both methods return arrays copied at call time. GetProviders yields one entry per distinct
	/// protocol-provider pair, so a provider serving two protocols appears twice.
	/// </summary>
	public IEnumerable<string> GetProtocols() => m_lookup.Select(i => i.Key).ToArray();
	public IEnumerable<IDocument> GetProviders() => m_lookup.SelectMany(i => i).ToArray();
	/// <summary>
	/// Builds a new merge with the given provider placed first, so it wins in lookups; the fixed
	/// list keys the provider by the given protocol.
	/// </summary>
	public INodeQuery WithProvider(string protocol, IDocument fs) => new MergedResolver(m_resolvers.Prepend(new ProviderResolver(new IDocument[0]).WithProvider(protocol, fs)));
	/// <summary>
	/// Each inner resolver's own WithoutProtocol runs first. For the resolver types in this file,
	/// that call edits the inner dictionary or the global registry in place, so the inner resolvers
	/// this merge holds are changed too.
	/// </summary>
	public INodeQuery WithoutProtocol(string protocol) => new MergedResolver(m_resolvers.Select(i => i.WithoutProtocol(protocol)).ToArray());
	/// <summary>
	/// Places this merge first of two resolvers in a new MergedResolver.
	/// </summary>
	public INodeQuery Combine(INodeQuery mergeResolver) => ProviderResolver.CreateCombined(this, mergeResolver);
	public INodeQuery Transform(Func<INodeQuery, INodeQuery> transformFunc) => transformFunc(this);
}
/// <summary>
/// Wraps one of two backends chosen by the constructor: a private dictionary of the given
/// providers, or the process-wide registry. Edits go to that backend in place.
/// </summary>
class ProviderResolver : INodeQuery
{
	private readonly INodeQuery m_readOnlyResolver;
	public ProviderResolver(IEnumerable<IDocument> providers)
	{
		if (providers == null) throw new ArgumentNullException("providers");
		// An array argument is used as is, and any other sequence is copied first. The dictionary
		// backend keys providers by DetachedName2, so two providers with the same name make
		// ToDictionary throw.
		IDocument[] initialValue = (providers as IDocument[]) ?? providers.ToArray();
		m_readOnlyResolver = new DictionaryResolver(initialValue);
	}
	/// <summary>
	/// With no providers given, all lookups and edits go to VfsProviderRegistry.
	/// </summary>
	public ProviderResolver() => m_readOnlyResolver = new EmptyResolver();
	public IDocument FindProvider(string protocol) => m_readOnlyResolver.FindProvider(protocol);
	public IDocument FindProvider(string protocol, IDocument defaultValue) => m_readOnlyResolver.FindProvider(protocol, defaultValue);
	public IDocument FindProviderForNode(INode node) => m_readOnlyResolver.FindProviderForNode(node);
	public IDocument FindProviderForNode(INode node, IDocument defaultValue) => m_readOnlyResolver.FindProviderForNode(node, defaultValue);
	public IDocument FindProviderForPath(INodePath path) => m_readOnlyResolver.FindProviderForPath(path);
	public IDocument FindProviderForPath(INodePath path, IDocument defaultValue) => m_readOnlyResolver.FindProviderForPath(path, defaultValue);
	public IEnumerable<string> GetProtocols() => m_readOnlyResolver.GetProtocols();
	public IEnumerable<IDocument> GetProviders() => m_readOnlyResolver.GetProviders();
	/// <summary>
	/// Returns this wrapper rather than whatever the backend returns, so chained calls keep going
	/// through the wrapper.
	/// </summary>
	public INodeQuery WithProvider(string protocol, IDocument fs)
	{
		m_readOnlyResolver.WithProvider(protocol, fs);
		return this;
	}
	public INodeQuery WithoutProtocol(string protocol)
	{
		m_readOnlyResolver.WithoutProtocol(protocol);
		return this;
	}
	/// <summary>
	/// Combine and Transform pass on the backend rather than this wrapper, so the combined resolver
	/// or the transform function receives the inner resolver directly.
	/// </summary>
	public INodeQuery Combine(INodeQuery mergeResolver) => m_readOnlyResolver.Combine(mergeResolver);
	public INodeQuery Transform(Func<INodeQuery, INodeQuery> transformFunc) => m_readOnlyResolver.Transform(transformFunc);
	/// <summary>
	/// True for the registry backend and false for the dictionary backend.
	/// </summary>
	public bool IsAvailable => m_readOnlyResolver.IsAvailable;
	/// <summary>
	/// Throws ArgumentNullException if the array or any element is null. Resolvers keep their given
	/// order, and that order sets lookup priority in the merge.
	/// </summary>
	public static INodeQuery CreateCombined(params INodeQuery[] resolvers)
	{
		if (resolvers == null || resolvers.Any(i => i == null)) throw new ArgumentNullException("resolvers");
		return new MergedResolver(resolvers);
	}
	/// <summary>
	/// All instances share VfsProviderRegistry, so WithProvider and WithoutProtocol change global
	/// state that every other instance sees.
	/// </summary>
	private class EmptyResolver : INodeQuery
	{
		public IDocument FindProvider(string protocol) => VfsProviderRegistry.GetProvider(protocol);
		public IDocument FindProvider(string protocol, IDocument defaultValue) => VfsProviderRegistry.GetProviderOrDefault(protocol, defaultValue);
		public IDocument FindProviderForNode(INode node) => FindProvider(node.DisplayName);
		public IDocument FindProviderForNode(INode node, IDocument defaultValue) => FindProvider(node.DisplayName, defaultValue);
		public IDocument FindProviderForPath(INodePath path) => FindProvider(path.Protocol);
		public IDocument FindProviderForPath(INodePath path, IDocument defaultValue) => FindProvider(path.Protocol, defaultValue);
		public IEnumerable<string> GetProtocols() => VfsProviderRegistry.GetRegisteredProtocols();
		public IEnumerable<IDocument> GetProviders() => VfsProviderRegistry.GetProviders();
		public INodeQuery WithProvider(string protocol, IDocument fs)
		{
			VfsProviderRegistry.RegisterProvider(protocol, fs);
			return this;
		}
		public INodeQuery WithoutProtocol(string protocol)
		{
			VfsProviderRegistry.UnregisterProvider(protocol);
			return this;
		}
		public INodeQuery Combine(INodeQuery mergeResolver) => CreateCombined(this, mergeResolver);
		public INodeQuery Transform(Func<INodeQuery, INodeQuery> transformFunc)
		{
			if (transformFunc == null) throw new ArgumentNullException("transformFunc");
			return transformFunc(this);
		}
		public bool IsAvailable => true;
	}
	/// <summary>
	/// Each ProviderResolver built from providers gets its own table. ConcurrentDictionary allows
	/// reads and edits from several threads at once.
	/// </summary>
	private class DictionaryResolver : INodeQuery
	{
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IDocument> m_protocolDictionary;
		public DictionaryResolver(IEnumerable<IDocument> providers) => m_protocolDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, IDocument>(providers.ToDictionary(i => i.DetachedName2, i => i));
		/// <summary>
		/// A missing protocol throws KeyNotFoundException from the indexer instead of returning
		/// null, unlike MergedResolver.
		/// </summary>
		public IDocument FindProvider(string protocol) => m_protocolDictionary[protocol];
		/// <summary>
		/// A missing key and a stored null both give defaultValue.
		/// </summary>
		public IDocument FindProvider(string protocol, IDocument defaultValue) => m_protocolDictionary.TryGetValue(protocol, out IDocument provider) && provider != null ? provider : defaultValue;
		public IDocument FindProviderForNode(INode node) => FindProvider(node.DisplayName);
		public IDocument FindProviderForNode(INode node, IDocument defaultValue) => FindProvider(node.DisplayName, defaultValue);
		public IDocument FindProviderForPath(INodePath path) => FindProvider(path.Protocol);
		public IDocument FindProviderForPath(INodePath path, IDocument defaultValue) => FindProvider(path.Protocol, defaultValue);
		/// <summary>
		/// ConcurrentDictionary's Keys and Values return snapshots, so later edits don't change a
		/// list already handed out.
		/// </summary>
		public IEnumerable<string> GetProtocols() => m_protocolDictionary.Keys;
		public IEnumerable<IDocument> GetProviders() => m_protocolDictionary.Values;
		/// <summary>
		/// Replaces any provider already mapped to the protocol. The provider is checked before the
		/// protocol, so a call with both arguments invalid reports the provider.
		/// </summary>
		public INodeQuery WithProvider(string protocol, IDocument fs)
		{
			if (fs == null) throw new ArgumentNullException("provider");
			if (string.IsNullOrEmpty(protocol)) throw new ArgumentException("Value cannot be null or empty.", "protocol");
			m_protocolDictionary[protocol] = fs;
			return this;
		}
		/// <summary>
		/// Removing a protocol that isn't present does nothing. Only null, empty or whitespace
		/// protocols are rejected.
		/// </summary>
		public INodeQuery WithoutProtocol(string protocol)
		{
			if (string.IsNullOrWhiteSpace(protocol)) throw new ArgumentException("Value cannot be null or whitespace.", "protocol");
			m_protocolDictionary.TryRemove(protocol, out _);
			return this;
		}
		public INodeQuery Combine(INodeQuery mergeResolver) => CreateCombined(this, mergeResolver);
		public INodeQuery Transform(Func<INodeQuery, INodeQuery> transformFunc) => transformFunc(this);
		public bool IsAvailable => false;
	}
}
namespace Rebex.IO.FileSystem.Internal
{
	/// <summary>
	/// A serializable file-system exception with the four usual constructors; the protected one
	/// restores state during deserialization.
	/// </summary>
	[Serializable]
	internal class DetachedNodeException : FileSystemException
	{
		public DetachedNodeException() { }
		public DetachedNodeException(string message) : base(message) { }
		public DetachedNodeException(string message, Exception innerException) : base(message, innerException) { }
		protected DetachedNodeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
