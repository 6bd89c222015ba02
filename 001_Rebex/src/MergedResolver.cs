using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Two or more resolvers asked in turn: the first that knows a protocol gives its provider.
/// </summary>
internal class MergedResolver : IFilterStage
{
	private readonly IFilterStage[] resolvers;

	public MergedResolver(params IFilterStage[] resolvers)
	{
		// Null entries are rejected here, so lookups call each resolver without checks.
		if (resolvers == null || resolvers.Any(i => i == null)) throw new ArgumentNullException(nameof(resolvers));
		this.resolvers = resolvers;
	}

	public bool IsHosted => resolvers.Any(i => i.IsHosted);

	/// <summary>
	/// Resolvers are asked in array order, each with a null fallback, and the first non-null
	/// provider wins.
	/// </summary>
	public IVfsProvider GetProvider(string protocol) => resolvers.Select(i => i.GetProvider(protocol, null)).FirstOrDefault(i => i != null);

	public IVfsProvider GetProvider(string protocol, IVfsProvider fallback) => GetProvider(protocol) ?? fallback;

	public IVfsProvider ResolveProvider(VfsNode node) => GetProvider(node.ProviderName);

	public IVfsProvider ResolveProvider(VfsNode node, IVfsProvider fallback) => GetProvider(node.ProviderName, fallback);

	public IVfsProvider GetProvider(NodePath path) => GetProvider(path.Protocol);

	public IVfsProvider GetProvider(NodePath path, IVfsProvider fallback) => GetProvider(path.Protocol, fallback);

	/// <summary>
	/// A protocol known to several resolvers is listed once.
	/// </summary>
	public IEnumerable<string> GetProtocols() => resolvers.SelectMany(i => i.GetProtocols()).Distinct().ToArray();

	public IEnumerable<IVfsProvider> GetProviders() => resolvers.SelectMany(i => i.GetProviders()).Distinct().ToArray();

	/// <summary>
	/// Builds a new merged resolver from each resolver's result; this instance's array is not
	/// changed.
	/// </summary>
	public IFilterStage Save(string protocol, IVfsProvider provider) => new MergedResolver(resolvers.Select(i => i.Save(protocol, provider)).ToArray());

	public IFilterStage Release(string protocol) => new MergedResolver(resolvers.Select(i => i.Release(protocol)).ToArray());

	/// <summary>
	/// This resolver comes first in the combination, so its answers take precedence over other's.
	/// </summary>
	public IFilterStage Combine(IFilterStage other) => new MergedResolver(this, other);

	public IFilterStage Transform(Func<IFilterStage, IFilterStage> transform)
	{
		if (transform == null) throw new ArgumentNullException(nameof(transform));
		return transform(this);
	}
}
