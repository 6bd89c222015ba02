using System;

/// <summary>
/// A provider together with its node factory, extended properties and lookups: what a provider
/// that hosts nodes offers its nodes and the providers that wrap it.
/// </summary>
internal interface INodeContainer : IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery
{
}
