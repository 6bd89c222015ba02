/// <summary>
/// None is 0, so a default or unset value means None.
/// </summary>
internal enum CodePage : int
{
	None = 0,
	npo = 1,
	npp = 2,
	npq = 3,
	All = 4,
}
