/// <summary>
/// Which way a CNG cipher transform runs.
/// </summary>
internal enum CipherDirection
{
	None = 0,
	Decrypt = 1,
	Encrypt = 2,
}
