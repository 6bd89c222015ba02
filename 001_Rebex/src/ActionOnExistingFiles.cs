public enum ActionOnExistingFiles : int
{
	/// <summary>
	/// The members are declared out of order; each number is set explicitly, so position does not
	/// matter.
	/// </summary>
	vkh = 5,
	ThrowException = 0,
	SkipAll = 1,
	OverwriteAll = 2,
	OverwriteOlder = 3,
	OverwriteDifferentSize = 4,
	Rename = 6,
	OverwriteDifferentChecksum = 7,
}
