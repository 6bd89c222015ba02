/*
 * Pairs a file entry with its parent folder and a path pattern, plus public recursion,
 * folder-only, case and level flags. Matching is left to the parent folder, and the pattern can be
 * seeded from a link entry, end-marked, or checked for repeated trailing segments.
 */
using System;

internal class PathSpec
{
    private Folder folder;
    private FileItem entry;
    private string tag;
    private string pattern;

    public bool IsRecursive;
    public bool IsFolderOnly;
    public bool IsIgnoreCase;
    public int Level;

    public PathSpec(FileItem entry, Folder parent, string pattern)
    {
        this.entry = entry;
        this.folder = parent;
        this.pattern = pattern;
    }

    public FileItem Entry
    {
        get { return this.entry; }
    }

    public Folder Parent
    {
        get { return this.folder; }
    }

    public string Path
    {
        get { return this.entry.Path; }
    }

    public string Tag
    {
        get { return this.tag; }
        set { this.tag = value; }
    }

    public string Pattern
    {
        get { return this.pattern; }
    }

    public bool Matches(char[] separators, MatchOptions options)
    {
        // The entry's path, not the stored pattern, is what the folder matches.
        return this.folder.IsMatch(this.entry.Path, separators, options);
    }

    public void UpdateEntry(FileItem item)
    {
        this.entry = item;

        if (!item.IsLink)
            return;

        // Only a link entry seeds the pattern, and only when none was set before.
        if (this.pattern == null)
            this.pattern = item.Path;
    }

    public void TerminatePattern(char[] separators)
    {
        // Trailing separators are trimmed so the marker follows the last name, and the check below
        // stops repeated calls from adding it twice.
        this.pattern = this.pattern.TrimEnd(separators);

        if (this.pattern.Length != 0 && this.pattern[this.pattern.Length - 1] == '\uFFFF')
            return;

        this.pattern += "\uFFFF";
    }

    public bool MatchesWildcard(char[] separators)
    {
        // With '/' as separator, "a/b/b/b" gives tail "/b", found at 3 and then at 1, so it
        // returns true, while "a/b/b" has no earlier "/b" and returns false.
        int index = this.pattern.LastIndexOfAny(separators);
        if (index <= 0)
            return false;

        string tail = this.pattern.Substring(index);
        string head = this.pattern.Substring(0, index);

        int last = head.LastIndexOf(tail, StringComparison.Ordinal);
        if (last <= 0)
            return false;

        string lastPart = head.Substring(last);
        string before = head.Substring(0, last);

        int previous = before.LastIndexOf(tail, StringComparison.Ordinal);
        if (previous < 0)
            return false;

        string previousPart = before.Substring(previous);
        return lastPart == previousPart;
    }

    public override string ToString()
    {
        return this.entry.Path;
    }
}
