internal enum CommentRuleSet : int
{
	jil = 1,
	jim = 2,
	ogo = 0,
	Auto = ogo,
	Disabled = jil,
	Always = jim,
}
