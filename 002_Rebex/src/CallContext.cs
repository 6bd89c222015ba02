using System;
using System.Collections.Generic;
using Rebex.IO.FileSystem.Internal;

#pragma warning disable CS3021, CS1591

/// <summary>
/// Holds per-thread context values identified by string keys.
/// </summary>
internal class CallContext : ICallContextProvider, IDisposable
{
	/// <summary>
	/// Each thread gets its own dictionary, created on first access.
	/// </summary>
	private readonly ReentrancyCounter<Dictionary<string, object>> store = new ReentrancyCounter<Dictionary<string, object>>(() => new Dictionary<string, object>());

	/// <summary>
	/// Get the context value associated with the specified <paramref name="key"/>, or the default value.
	/// </summary>
	public T GetValue<T>(string key)
	{
		// Checks creation first so a read never allocates a dictionary; runs at most once.
		while (store.IsValueCreated)
		{
			if (!store.Value.TryGetValue(key, out var value))
			{
				break;
			}

			// Throws if the stored value is not a T.
			return (T)value;
		}

		return default;
	}

	/// <summary>
	/// Set the given <paramref name="value"/> as the value of <paramref name="key"/>.
	/// </summary>
	public void SetValue(string key, object value)
	{
		store.Value[key] = value;
	}

	public void Dispose()
	{
		// Skips disposal when no thread ever created a dictionary.
		if (store.IsValueCreated)
		{
			store.Dispose();
		}
	}
}
