using System;

internal class EntryNode
{
	private IItemSource matcher;
	private FileEntry entry;
	private string displayName;
	private string relativePath;
	public bool IsMarked;
	public bool IsVisited;
	public bool IsPending;
	public int Level;

	/// <summary>
	/// The item this node refers to.
	/// </summary>
	public FileEntry Entry { get { return entry; } }
	/// <summary>
	/// The source that matched this node.
	/// </summary>
	public IItemSource Matcher { get { return matcher; } }
	/// <summary>
	/// The real path of the item this node refers to.
	/// </summary>
	public string EntryPath { get { return entry.Path; } }
	/// <summary>
	/// The name shown for this node.
	/// </summary>
	public string DisplayName { get { return displayName; } set { displayName = value; } }
	/// <summary>
	/// The path of this node relative to the requested path.
	/// </summary>
	public string RelativePath { get { return relativePath; } }

	public EntryNode(FileEntry entry, IItemSource matcher, string relativePath)
	{
		this.entry = entry;
		this.matcher = matcher;
		this.relativePath = relativePath;
	}

	/// <summary>
	/// Whether the item of this node matches the given separators and channel.
	/// </summary>
	public bool IsMatch(char[] separators, ChannelType channel)
	{
		return this.matcher.avt(this.entry.Path, separators, channel);
	}

	/// <summary>
	/// Replace the item of this node; a link also sets the relative path if none is set yet.
	/// </summary>
	/// <param name="entry">The new item.</param>
	public void SetEntry(FileEntry entry)
	{
		this.entry = entry;

		// Only a link fills in the relative path, and never overwrites one already set.
		if (!entry.IsLink) return;

		if (this.relativePath == null)
		{
			this.relativePath = entry.Path;
		}
	}

	/// <summary>
	/// Trim the given characters from the end of the relative path and mark its end.
	/// </summary>
	/// <param name="trimChars">The characters to trim.</param>
	public void AppendSentinel(char[] trimChars)
	{
		relativePath = relativePath.TrimEnd(trimChars);

		// Character 65535 is the end mark, so the mark is added at most once even when called
		// again.
		if (this.relativePath.Length > 0 && this.relativePath[this.relativePath.Length - 1] == 65535)
		{
			return;
		}

		this.relativePath += "\uFFFF";
	}

	/// <summary>
	/// Whether the last segment of the relative path repeats twice before it with the same ending.
	/// </summary>
	/// <param name="separators">The path separators.</param>
	/// <returns>True if the repeated endings are equal. Otherwise false.</returns>
	public bool EndsWithSegment(char[] separators)
	{
		// Without a separator at a position above zero there is no tail segment with text before
		// it, so no repeat can be found.
		int index = StringFormatter.ejl(this.relativePath, separators);
		if (index <= 0) return false;

		string tail = this.relativePath.Substring(index);
		string head = this.relativePath.Substring(0, index);
		// Finds the nearest earlier copy of the tail; the text from that copy to the end of head
		// is one repeat.
		int previous = head.LastIndexOf(tail, System.StringComparison.Ordinal);
		if (previous <= 0) return false;

		string segment = head.Substring(previous);
		string before = head.Substring(0, previous);
		int earlier = before.LastIndexOf(tail, System.StringComparison.Ordinal);
		// A third copy of the tail is needed, so two full repeats can be compared before the final
		// one.
		if (earlier < 0) return false;

		// True only when the last two repeats are equal, which points to a loop in the path.
		return segment == before.Substring(earlier);
	}

	public override string ToString()
	{
		return this.entry.Path;
	}
}
