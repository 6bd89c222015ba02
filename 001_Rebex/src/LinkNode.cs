/*
 * Represents a link whose target is either given at construction or read lazily from the link's
 * own content as a path string, which is then looked up through the provider. FollowRedirects
 * resolves that first target and keeps following link targets until it reaches a non-link node. It
 * fails after a fixed hop limit, or when the end of the chain does not exist. Once found, the
 * target is kept in a field, so later resolutions skip the content read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

internal class LinkNode : VfsNode3, DirectoryNode, VfsNode, IEnumerable<VfsNode>, IEnumerable
{
	public const string InvalidLinkMessage = "Invalid link. TargetNode is unavailable";
	public const string RedirectLimitMessage = "Link {0} Maximum {1} redirects exceeded.";
	/// <summary>
	/// The field is null until resolved when no target is passed in; once set, ResolveTargetNode
	/// returns it without reading content again.
	/// </summary>
	private VfsNode target;
	public LinkNode(string name, VfsNode target, VfsNode parent = null, IVfsProvider provider = null, NodeAttributes attributes = null, FileTimes timestamps = null, object userData = null) : base (name, NodeKind.Link, parent, provider, attributes, false, timestamps, userData)
	{
		this.target = target;
	}
	public VfsNode ResolvedTarget
	{
		get
		{
			NodeResult result = this.FollowRedirects();
			if (!result.HasNode)
			{
				throw new Rebex.IO.FileSystem.FileSystemException(result.ErrorMessage);
			}
			return this.target;
		}
	}
	public VfsNode GetResolvedTarget()
	{
		NodeResult result = this.FollowRedirects();
		if (!result.HasNode)
		{
			throw new Rebex.IO.FileSystem.FileSystemException(result.ErrorMessage);
		}
		return result.Node;
	}
	public NodeResult ResolveTargetNode()
	{
		if (this.target != null)
		{
			return NodeResult.CreateNode(this.target);
		}
		// Opens the link's content for reading through a delegate wrapped with the shared
		// BreakerKey; the content's text is then taken as the target path.
		FileContent content = RecursionBreakerExtensions.WithBreakerKey<FileContent>(new Func<FileContent>(this.OpenLinkContent), LinkNode.BreakerKey)();
		string targetPath = null;
		if (content != null)
		{
			using (Stream stream = content.GetStream())
			{
				targetPath = stream != null ? PathHelpers.ReadStreamText(content.GetStream()) : null;
			}
		}
		if (string.IsNullOrEmpty(targetPath))
		{
			return LinkNode.InvalidLinkResult;
		}
		this.target = ((INodeQuery)base.Provider).ExtractNode((NodePath)targetPath);
		if (this.target == null)
		{
			return LinkNode.InvalidLinkResult;
		}
		return NodeResult.CreateNode(this.target);
	}
	public NodeResult FollowRedirects()
	{
		// The first hop counts as 1. If every target is another link, the loop runs 19 times and
		// redirects reaches 20, and the error names this link and the limit 20.
		int redirects = 1;
		NodeResult result = this.ResolveTargetNode();
		if (!result.HasNode)
		{
			return result;
		}
		VfsNode node = result.Node;
		while (node.IsLink)
		{
			node = ((DirectoryNode)node).ResolvedTarget;
			redirects++;
			if (node.IsLink && redirects == 20)
			{
				return NodeResult.CreateError(StringFormatter.Format(LinkNode.RedirectLimitMessage, new object[] { base.Name, 20 }));
			}
		}
		// The chain's end counts as valid only when it exists; anything else
		// yields the invalid-link result.
		if (node.Exists())
		{
			return NodeResult.CreateNode(node);
		}
		return LinkNode.InvalidLinkResult;
	}
	protected override void OnReset()
	{
		this.SetContent(FileContent.FromStream(PathHelpers.OpenStream(this.ResolvedTarget.Path)));
		base.OnReset();
	}
	protected override bool TryAttach(VfsNode parent)
	{
		bool result = base.TryAttach(parent);
		// Resolves eagerly on attach so the target field gets filled; the returned result,
		// including any error, is discarded.
		this.ResolveTargetNode();
		return result;
	}
	protected override VfsNode ResolveChild(Attachment attachment)
	{
		return new LinkNode(this.Name, this.ResolvedTarget, attachment, this.Provider, this.Attributes, this.Timestamps, this.UserData);
	}
	public static readonly NodeResult InvalidLinkResult = NodeResult.CreateError("Invalid link. TargetNode is unavailable");
	private static readonly Guid BreakerKey = Guid.NewGuid();
	private FileContent OpenLinkContent()
	{
		return this.OpenContent(AccessOptions.Read);
	}
}
