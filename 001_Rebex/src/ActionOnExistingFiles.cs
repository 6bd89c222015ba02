public enum ActionOnExistingFiles : int
{
	vkc = 0,
	vkd = 1,
	vke = 2,
	vkf = 3,
	vkg = 4,
	vkh = 5,
	vki = 6,
	vkj = 7,
	ThrowException = vkc,
	SkipAll = vkd,
	OverwriteAll = vke,
	OverwriteOlder = vkf,
	OverwriteDifferentSize = vkg,
	Rename = vki,
	OverwriteDifferentChecksum = vkj,
}
