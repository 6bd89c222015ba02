using System;
using System.Collections.Generic;

/// <summary>
/// Finds the provider of a protocol, a node or a path. Save and Release register and drop a
/// provider and return the resolver to use afterwards; Combine joins two resolvers (MergedResolver), Transform applies a
/// transform.
/// </summary>
internal interface IFilterStage
{
	bool IsHosted { get; }

	IVfsProvider GetProvider(string protocol);

	IVfsProvider GetProvider(string protocol, IVfsProvider fallback);

	IVfsProvider ResolveProvider(VfsNode node);

	IVfsProvider ResolveProvider(VfsNode node, IVfsProvider fallback);

	IVfsProvider GetProvider(NodePath path);

	IVfsProvider GetProvider(NodePath path, IVfsProvider fallback);

	IEnumerable<string> GetProtocols();

	IEnumerable<IVfsProvider> GetProviders();

	IFilterStage Save(string protocol, IVfsProvider provider);

	IFilterStage Release(string protocol);

	IFilterStage Combine(IFilterStage other);

	IFilterStage Transform(Func<IFilterStage, IFilterStage> transform);
}
