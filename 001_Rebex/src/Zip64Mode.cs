/// <summary>
/// When an entry takes the Zip64 extension: the first three share the values of the archive's
/// option (CommentRuleSet Auto, Disabled, Always); Deferred reserves room for it in the local header.
/// </summary>
internal enum Zip64Mode : int
{
	Auto = CommentRuleSet.Auto,
	Never = CommentRuleSet.Disabled,
	Always = CommentRuleSet.Always,
	LargeFile = Always,
	Deferred = 3,
}
