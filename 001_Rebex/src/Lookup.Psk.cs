using System.Collections.Generic;

internal static partial class Lookup
{
	/// <summary>
	/// The value under the key, or None when the dictionary holds no such key.
	/// </summary>
	public static Optional<TValue> TryFind<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key)
		=> dictionary.TryGetValue(key, out TValue value) ? (Optional<TValue>)value : Optional<TValue>.None;
}
