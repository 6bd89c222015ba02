/// <summary>
/// Auto is 0, so a default or unset value means Auto.
/// </summary>
internal enum CommentRuleSet : int
{
	Auto = 0,
	Disabled = 1,
	Always = 2,
}
