using System;
using System.Collections.Generic;

/// <summary>
/// The resolver a session starts with: it finds providers in the process-wide ProviderRegistry by
/// the protocol of a path or the provider name of a node; Save and Release register and drop
/// providers there and return this resolver.
/// </summary>
internal class DefaultResolver : IFilterStage
{
	public bool IsHosted => true;

	public IVfsProvider GetProvider(string protocol) => ProviderRegistry.GetProvider(protocol);

	public IVfsProvider GetProvider(string protocol, IVfsProvider fallback) => ProviderRegistry.GetProviderOrDefault(protocol, fallback);

	public IVfsProvider ResolveProvider(VfsNode node) => GetProvider(node.ProviderName);

	public IVfsProvider ResolveProvider(VfsNode node, IVfsProvider fallback) => GetProvider(node.ProviderName, fallback);

	public IVfsProvider GetProvider(NodePath path) => GetProvider(path.Protocol);

	public IVfsProvider GetProvider(NodePath path, IVfsProvider fallback) => GetProvider(path.Protocol, fallback);

	public IEnumerable<string> GetProtocols() => ProviderRegistry.GetProtocolNames();

	public IEnumerable<IVfsProvider> GetProviders() => ProviderRegistry.GetProviders();

	public IFilterStage Save(string protocol, IVfsProvider provider)
	{
		ProviderRegistry.RegisterProvider(protocol, provider);
		return this;
	}

	public IFilterStage Release(string protocol)
	{
		ProviderRegistry.UnregisterProvider(protocol);
		return this;
	}

	public IFilterStage wrd(IFilterStage other) => new MergedResolver(this, other);

	public IFilterStage wre(Func<IFilterStage, IFilterStage> transform)
	{
		if (transform == null) throw new ArgumentNullException(nameof(transform));
		return transform(this);
	}
}
