using System;

/// <summary>
/// A disposable that does nothing.
/// </summary>
internal struct NullDisposable : IDisposable
{
	public void Dispose()
	{
	}
}
