/// <summary>
/// Computes a 32-bit FNV-1a hash over a string's UTF-16 chars and returns 0 for null.
/// </summary>
internal sealed class Fnv1aHasher2
{
	internal static uint ComputeHash(string s)
	{
		uint num = 0u;
		if (s != null)
		{
			num = 2166136261u;
			for (int i = 0; i < s.Length; i++)
			{
				num = (s[i] ^ num) * 16777619u;
			}
		}
		return num;
	}
}
