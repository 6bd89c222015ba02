using System;
using System.Collections.Generic;

/// <summary>
/// A pool of reusable objects that keeps at most the given number of them. Rent (or Get) hands
/// out a kept object, or a new one from Create, after ResetItem; Return runs DisposeItem and keeps
/// the object when there is room (otherwise it is dropped). Dispose empties the pool.
/// </summary>
internal abstract class ExecutionOptions<T> : IDisposable
{
	private readonly object sync = new object();
	private readonly Stack<T> items;
	private readonly int poolSize;
	private bool disposed;

	protected ExecutionOptions(int poolSize)
	{
		if (poolSize < 0) throw new ArgumentOutOfRangeException(nameof(poolSize));
		this.poolSize = poolSize;
		items = new Stack<T>(poolSize);
	}

	public T Rent()
	{
		T item;
		bool found;
		lock (sync)
		{
			found = items.Count > 0;
			item = found ? items.Pop() : default(T);
		}
		if (!found)
			item = Create();
		ResetItem(item);
		return item;
	}

	public T Get() => Rent();

	public void Return(T item)
	{
		if (item == null) throw new ArgumentNullException(nameof(item));
		DisposeItem(item);
		lock (sync)
		{
			if (!disposed && items.Count < poolSize)
				items.Push(item);
		}
	}

	public void Dispose()
	{
		lock (sync)
		{
			disposed = true;
			items.Clear();
		}
	}

	protected abstract T Create();

	protected virtual void ResetItem(T item)
	{
	}

	protected virtual void DisposeItem(T item)
	{
	}
}
