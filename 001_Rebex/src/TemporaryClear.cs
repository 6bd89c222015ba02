using System;
using System.Threading;

/// <summary>
/// Puts a value into a thread-local slot and clears the slot again when disposed.
/// </summary>
internal sealed class TemporaryClear<T> : IDisposable where T : class
{
	private ThreadLocal<T> slot;

	public TemporaryClear(T value, ThreadLocal<T> slot)
	{
		this.slot = slot;
		slot.Value = value;
	}

	public void Dispose()
	{
		ThreadLocal<T> s = slot;
		slot = null;
		if (s != null) s.Value = null;
	}
}
