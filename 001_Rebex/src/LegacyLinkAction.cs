/// <summary>
/// No member has the value zero, so default(LegacyLinkAction) is neither jie nor jif.
/// </summary>
internal enum LegacyLinkAction : int
{
	jie = 1,
	jif = 2,
}
