internal enum CodePage : int
{
	npn = 0,
	npo = 1,
	npp = 2,
	npq = 3,
	npr = 4,
	nps = npn,
}
