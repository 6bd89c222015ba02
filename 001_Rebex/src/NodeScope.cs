using System;

/// <summary>
/// The construction part of the facade's file system object (the rest is linked from the web part's
/// ReadOnlyFileSystem.cs): the provider is created on first use and its Tag set to this scope, through
/// which the nodes find their scope (VfsNodeExtensions.GetCachedFor).
/// </summary>
internal sealed partial class NodeScope
{
	internal NodeScope(Func<INodeContainer> sourceFileSystemProvider, FileSystemBase2 provider)
	{
		if (sourceFileSystemProvider == null)
			throw new ArgumentNullException("sourceFileSystemProvider");

		id = Guid.NewGuid();
		notifier = new ValueHolder<FileSystemNotifier>();
		rootNode = new ValueHolder<IFileSystem>();
		source = new Lazy<INodeContainer>(() =>
		{
			INodeContainer container = sourceFileSystemProvider();
			container.Tag = this;
			return container;
		});
		Owner = provider;
	}

	/// <summary>
	/// The provider the scope's nodes are created through.
	/// </summary>
	internal INodeContainer Provider
	{
		get { return Source; }
	}
}
