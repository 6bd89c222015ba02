internal enum CommentRuleSet : int
{
	jil = 1,
	jim = 2,
}
