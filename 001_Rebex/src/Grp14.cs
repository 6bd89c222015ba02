/// <summary>
/// The MODP groups 14, 15 and 16 of RFC 3526 (2048, 3072 and 4096 bits), all with generator 2,
/// as alternating entries: the modulus P at even indexes and the generator G at the next odd
/// index. The values are the ones <see cref="ModpGroups"/> computes.
/// </summary>
internal static class Grp14
{
	internal static readonly byte[][] oakleyGroup14 = new byte[][]
	{
		ModpGroups.Get(14).P, ModpGroups.Get(14).G,
		ModpGroups.Get(15).P, ModpGroups.Get(15).G,
		ModpGroups.Get(16).P, ModpGroups.Get(16).G,
	};
}
