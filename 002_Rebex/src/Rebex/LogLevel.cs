/*
 * Off is int.MaxValue, above every other level.
 */
namespace Rebex
{
	public enum LogLevel : int
	{
		Verbose = 10,
		Debug = 20,
		Info = 30,
		Error = 40,
		Off = 2147483647,
	}
}
