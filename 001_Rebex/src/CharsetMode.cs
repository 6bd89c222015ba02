internal enum CharsetMode : int
{
	None = 0,
	/// <summary>
	/// Only 0 and 1 are defined, so ValidateCharsetMode rejects every other value.
	/// </summary>
	rvu = 1,
}
