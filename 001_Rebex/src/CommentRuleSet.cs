internal enum CommentRuleSet : int
{
	jil = 1,
	jim = 2,
	ogo = 0,
}
