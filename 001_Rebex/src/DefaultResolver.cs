using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The resolver a session starts with: it finds providers in the process-wide ProviderRegistry by
/// the protocol of a path or the provider name of a node; Save and Release register and drop
/// providers there and return this resolver. Built over a set of providers, it finds them in that
/// set by their Description instead, and Save and Release change the set.
/// </summary>
internal class DefaultResolver : IFilterStage
{
	/// <summary>
	/// The providers by protocol, or null when the registry is used.
	/// </summary>
	private readonly ConcurrentDictionary<string, IVfsProvider> providers;

	public DefaultResolver()
	{
	}

	public DefaultResolver(IEnumerable<IVfsProvider> providers)
	{
		if (providers == null) throw new ArgumentNullException(nameof(providers));
		// ToDictionary throws on two providers with the same Description.
		this.providers = new ConcurrentDictionary<string, IVfsProvider>(providers.ToDictionary(provider => provider.Description, provider => provider));
	}

	/// <summary>
	/// A fixed set reports itself not hosted.
	/// </summary>
	public bool IsHosted => providers == null;

	public IVfsProvider GetProvider(string protocol) => providers == null ? ProviderRegistry.GetProvider(protocol) : providers[protocol];

	public IVfsProvider GetProvider(string protocol, IVfsProvider fallback)
	{
		if (providers == null) return ProviderRegistry.GetProviderOrDefault(protocol, fallback);
		return providers.TryGetValue(protocol, out IVfsProvider provider) && provider != null ? provider : fallback;
	}

	public IVfsProvider ResolveProvider(VfsNode node) => GetProvider(node.ProviderName);

	public IVfsProvider ResolveProvider(VfsNode node, IVfsProvider fallback) => GetProvider(node.ProviderName, fallback);

	public IVfsProvider GetProvider(NodePath path) => GetProvider(path.Protocol);

	public IVfsProvider GetProvider(NodePath path, IVfsProvider fallback) => GetProvider(path.Protocol, fallback);

	public IEnumerable<string> GetProtocols() => providers == null ? ProviderRegistry.GetProtocolNames() : providers.Keys;

	public IEnumerable<IVfsProvider> GetProviders() => providers == null ? ProviderRegistry.GetProviders() : providers.Values;

	public IFilterStage Save(string protocol, IVfsProvider provider)
	{
		if (providers == null)
		{
			ProviderRegistry.RegisterProvider(protocol, provider);
			return this;
		}
		if (provider == null) throw new ArgumentNullException(nameof(provider));
		if (string.IsNullOrEmpty(protocol)) throw new ArgumentException("Value cannot be null or empty.", nameof(protocol));
		providers[protocol] = provider;
		return this;
	}

	public IFilterStage Release(string protocol)
	{
		if (providers == null)
		{
			ProviderRegistry.UnregisterProvider(protocol);
			return this;
		}
		if (string.IsNullOrWhiteSpace(protocol)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(protocol));
		providers.TryRemove(protocol, out _);
		return this;
	}

	public IFilterStage Combine(IFilterStage other) => new MergedResolver(this, other);

	public IFilterStage Transform(Func<IFilterStage, IFilterStage> transform)
	{
		if (transform == null) throw new ArgumentNullException(nameof(transform));
		return transform(this);
	}
}
