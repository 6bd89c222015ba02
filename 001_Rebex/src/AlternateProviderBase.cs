/*
 * Adapts a ProviderBase subclass to FileOperationProvider through a private nested
 * ForwardingProvider, which the constructor builds. CreateFileSystem hands off to that forwarder,
 * and the forwarder routes every call back into this object. Read calls (times, child lookup,
 * enumeration, existence, length, content) reach the ProviderBase implementations. The seven *Core
 * change calls reach the dispatch methods declared here. Each dispatcher tests IsReadOnly, casts
 * the item to FileNode when true or DirectoryNodeHandler otherwise, and calls the matching hook
 * that a subclass supplies.
 */
using System;
using System.Collections.Generic;

internal abstract class AlternateProviderBase : ProviderBase
{
    /// <summary>
    /// Set once in the constructor and never replaced. It holds a back reference to this object.
    /// </summary>
    private readonly ForwardingProvider m_Forwarder;

    /// <summary>
    /// The forwarder gets this same options value, so it and the base class are configured from one
    /// ProviderOptions.
    /// </summary>
    protected AlternateProviderBase(ProviderOptions factory) : base(factory)
        => m_Forwarder = new ForwardingProvider(this, factory);
    /// <summary>
    /// Passes default(ProviderOptions) to the main constructor, so the forwarder is still created.
    /// </summary>
    protected AlternateProviderBase() : this(default(ProviderOptions))
    {
    }

    protected abstract FileNode ResolveDirectory(
        FileNode directory,
        FileNode target);

    /// <summary>
    /// Reached from the forwarder's DeleteCore. Items with IsReadOnly true must be FileNode and all
    /// others DirectoryNodeHandler, or the cast throws InvalidCastException.
    /// </summary>
    protected virtual VfsNode2 TransformNode(VfsNode2 item)
    {
        if (item.IsReadOnly)
        {
            return TransformDirectory((FileNode)item);
        }
        else
        {
            return TransformFile((DirectoryNodeHandler)item);
        }
    }

    protected abstract DirectoryNodeHandler ResolveFile(
        FileNode directory,
        DirectoryNodeHandler file);

    /// <summary>
    /// Reached from RenameCore. The new name goes unchanged to GetChildDirectory or GetChildFile.
    /// </summary>
    protected virtual VfsNode2 GetChildNode(VfsNode2 item, string name)
    {
        if (item.IsReadOnly)
        {
            return GetChildDirectory((FileNode)item, name);
        }
        else
        {
            return GetChildFile((DirectoryNodeHandler)item, name);
        }
    }

    protected abstract FileNode TransformDirectory(FileNode directory);

    protected abstract DirectoryNodeHandler TransformFile(DirectoryNodeHandler file);

    /// <summary>
    /// Reached from SaveContentCore. Here the directory branch goes to a virtual hook that has a
    /// default, so a subclass need only implement the file case.
    /// </summary>
    protected virtual VfsNode2 ApplyAttributes(
        VfsNode2 item,
        FileContent content)
    {
        if (item.IsReadOnly)
        {
            return ApplyDirectoryAttributes((FileNode)item, content);
        }
        else
        {
            return ApplyFileAttributes((DirectoryNodeHandler)item, content);
        }
    }

    /// <summary>
    /// By default the content is ignored and the directory it was given is returned.
    /// </summary>
    protected virtual VfsNode2 ApplyDirectoryAttributes(
        FileNode directory,
        FileContent content)
        => directory;

    protected abstract FileNode GetChildDirectory(
        FileNode directory,
        string name);

    protected abstract DirectoryNodeHandler GetChildFile(
        DirectoryNodeHandler file,
        string name);

    protected abstract DirectoryNodeHandler ApplyFileAttributes(
        DirectoryNodeHandler file,
        FileContent content);

    /// <summary>
    /// Reached from SetAttributesCore. SetInfo below is reached from SetDateTimeInfoCore, and both
    /// split on IsReadOnly with the same cast rule.
    /// </summary>
    protected virtual VfsNode2 SetMetadata(
        VfsNode2 item,
        NodeAttributes attributes)
    {
        if (item.IsReadOnly)
        {
            return SetDirectoryMetadata((FileNode)item, attributes);
        }
        else
        {
            return SetFileMetadata((DirectoryNodeHandler)item, attributes);
        }
    }

    protected abstract FileNode SetDirectoryMetadata(
        FileNode directory,
        NodeAttributes attributes);

    protected abstract DirectoryNodeHandler SetFileMetadata(
        DirectoryNodeHandler file,
        NodeAttributes attributes);

    protected virtual VfsNode2 SetInfo(
        VfsNode2 item,
        FileTimes times)
    {
        if (item.IsReadOnly)
        {
            return SetDirectoryInfo((FileNode)item, times);
        }
        else
        {
            return SetFileInfo((DirectoryNodeHandler)item, times);
        }
    }

    protected abstract FileNode SetDirectoryInfo(
        FileNode directory,
        FileTimes times);

    protected abstract DirectoryNodeHandler SetFileInfo(
        DirectoryNodeHandler file,
        FileTimes times);

    /// <summary>
    /// Builds the scope through the forwarder, which is the object that derives from
    /// FileOperationProvider; this class only supplies its hooks.
    /// </summary>
    internal override NodeScope CreateFileSystem() => m_Forwarder.CreateFileSystem();

    /// <summary>
    /// Nested so it can call the protected members of the enclosing provider. It keeps no state
    /// beyond that reference.
    /// </summary>
    private class ForwardingProvider : FileOperationProvider
    {
        private readonly AlternateProviderBase m_Provider;

        public ForwardingProvider(AlternateProviderBase altProvider, ProviderOptions options)
            : base(options)
        {
            // Guards direct construction. The only call here passes this, which is never null.
            if (altProvider == null)
            {
                throw new ArgumentNullException(nameof(altProvider));
            }

            m_Provider = altProvider;
        }

        /// <summary>
        /// These six read overrides resolve to the ProviderBase implementations, which in turn call
        /// the subclass's abstract read hooks.
        /// </summary>
        protected override FileTimes ReadDateTimeInfo(VfsNode2 item) => m_Provider.ReadDateTimeInfo(item);
        protected override VfsNode2 CreateItem(string name, FileNode directory) => m_Provider.CreateItem(name, directory);
        protected override IEnumerable<VfsNode2> EnumerateChildren(FileNode directory, NodeKind filter) => m_Provider.EnumerateChildren(directory, filter);
        protected override bool ItemExists(VirtualPath path, NodeKind filter) => m_Provider.ItemExists(path, filter);
        protected override long GetItemLength(VfsNode2 item) => m_Provider.GetItemLength(item);
        protected override FileContent OpenItemContent(VfsNode2 item, AccessOptions access) => m_Provider.OpenItemContent(item, access);

        /// <summary>
        /// Directory and file creation go straight to ResolveDirectory and ResolveFile. The other
        /// five change calls go through the IsReadOnly dispatchers above.
        /// </summary>
        protected override FileNode CreateDirectoryCore(FileNode directory, FileNode target) => m_Provider.ResolveDirectory(directory, target);
        protected override DirectoryNodeHandler CreateFileCore(FileNode directory, DirectoryNodeHandler file) => m_Provider.ResolveFile(directory, file);
        protected override VfsNode2 DeleteCore(VfsNode2 item) => m_Provider.TransformNode(item);
        protected override VfsNode2 RenameCore(VfsNode2 item, string name) => m_Provider.GetChildNode(item, name);
        protected override VfsNode2 SaveContentCore(VfsNode2 item, FileContent content) => m_Provider.ApplyAttributes(item, content);
        protected override VfsNode2 SetAttributesCore(VfsNode2 item, NodeAttributes attributes) => m_Provider.SetMetadata(item, attributes);
        protected override VfsNode2 SetDateTimeInfoCore(VfsNode2 item, FileTimes times) => m_Provider.SetInfo(item, times);
    }
}
