using System;
using System.Threading;

/// <summary>
/// An object that counts the references held to it. When the last reference is released
/// (Decrement reaches zero) Release runs; by default it passes the object to the release action
/// given at construction, if any.
/// </summary>
internal abstract class PooledObject<T> where T : PooledObject<T>
{
	private readonly Action<T> releaseAction;
	private int references;

	protected PooledObject(int references, Action<T> releaseAction)
	{
		if (references < 0) throw new ArgumentOutOfRangeException(nameof(references));
		this.references = references;
		this.releaseAction = releaseAction;
	}

	/// <summary>The references currently held.</summary>
	protected int References => Volatile.Read(ref references);

	/// <summary>Adds <paramref name="count"/> references and returns the new count.</summary>
	protected int Add(int count) => Interlocked.Add(ref references, count);

	protected int Increment() => Interlocked.Increment(ref references);

	/// <summary>Releases one reference; the release that takes the count to zero runs Release.</summary>
	protected int Decrement()
	{
		int count = Interlocked.Decrement(ref references);
		if (count == 0)
			Release();
		return count;
	}

	protected virtual void Release()
	{
		if (releaseAction != null)
			releaseAction((T)this);
	}
}
