/// <summary>
/// Computes a 32-bit FNV-1a hash over a string's UTF-16 chars; null gives 0 and "" gives
/// 2166136261.
/// </summary>
internal sealed class Fnv1aHash
{
	internal static uint Hash(string value)
	{
		uint hash = 0u;
		if (value != null)
		{
			hash = 2166136261u;
			for (int i = 0; i < value.Length; i++)
			{
				hash = (value[i] ^ hash) * 16777619u;
			}
		}
		return hash;
	}
}
